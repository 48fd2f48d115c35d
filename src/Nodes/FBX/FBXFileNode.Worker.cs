/*
 * Runs the import on the scene's worker thread. FBXMainThread runs one job at a time through the
 * ThreadContext handshake: the caller sets Action and raises Set, and the loop clears Set, runs
 * the job, then clears Working and signals CallerWaitHandle. LoadFBX imports and triangulates the
 * file, builds a joint hierarchy with depth-first ids, fills the shared SceneW and can bake every
 * AnimStack into .fbba files. Reading the baked files relies on AddJoint and BakeJoint walking the
 * tree in the same order, so the joint blocks follow the ids.
 */
using System;
using System.IO;
using System.Windows.Forms;

using VVVV.Core.Logging;
using VVVV.SkeletonInterfaces;

using fbxsdk;

using VVVV.FBX;

namespace VVVV.Nodes.FBX
{
    public unsafe partial class FBXFileNode
    {
        /// <summary>
        /// The worker loop: runs each job handed over with Set, and keeps the forms it owns
        /// responsive while idle, until Quit.
        /// </summary>
        private void FBXMainThread()
        {
            // The context reference is read once, so the loop keeps serving this object for as
            // long as it runs.
            var context = this.FBXMainThreadContext;
            while (!context.Quit)
            {
                if (context.Set)
                {
                    // Set is cleared before the job runs, so a job handed over while this one runs
                    // is picked up on the next pass.
                    context.Set = false;
                    try
                    {
                        context.Action();
                    }
                    catch (Exception e)
                    {
                        // A failing job is only logged; Working is still cleared and the handle
                        // still signalled, so a waiting caller is released.
                        this.FLogger?.Log(LogType.Error, e.ToString());
                    }
                    context.Working = false;
                    context.CallerWaitHandle.Set();
                }
                else
                {
                    // Forms get their messages pumped only when some exist, and the 1 ms sleep
                    // keeps the idle loop from spinning.
                    if (context.Forms.Count > 0) Application.DoEvents();
                    System.Threading.Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Imports the file into a new scene, builds its joint hierarchy and bakes its AnimStacks.
        /// Importing stays set after a success, so that Evaluate publishes the scene.
        /// </summary>
        private void LoadFBX()
        {
            // Importing is raised before any work and is lowered together with Baking AnimStacks
            // only in the catch.
            this.FImporting[0] = true;
            string file = this.FFBXFile[0];
            try
            {
                this.Report(LogType.Message, "Importing " + this.SceneW.FbxFileName);
                this.Manager = FbxManager.Create();
                var ios = FbxIOSettings.Create(this.Manager, this.FIOSettings[0]);
                this.Manager->SetIOSettings(ios);
                this.Importer = FbxImporter.Create(this.Manager, "");
                // A failed Initialize becomes an exception that carries the SDK's status text, and
                // the catch below reports it.
                if (!this.Importer->Initialize(file, -1, ios)) throw new InvalidDataException(this.Importer->GetStatus().GetErrorString());

                this.Scene = FbxScene.Create(this.Manager, "");
                this.Importer->Import(this.Scene);
                int major, minor, revision;
                this.Importer->GetFileVersion(out major, out minor, out revision);
                this.FVersion[0] = major + "." + minor + "." + revision;
                this.FName[0] = this.Scene->GetName();

                var converter = new FbxGeometryConverter(this.Manager);
                if (this.FRemoveBadPolys[0]) converter.RemoveBadPolygonsFromMeshes(this.Scene);
                // Every mesh is triangulated in place, and FNewTriang chooses between the two
                // triangulation methods.
                converter.Triangulate(this.Scene, true, !this.FNewTriang[0]);

                this.FSkeleton = new Skeleton();
                // Restarting at 0 gives the root id 0 on every load.
                this.JointID = 0;
                this.FSkeleton.Root = this.AddJoint(this.Scene->GetRootNode());
                this.FSkeleton.BuildJointTable();

                this.SceneW.Object = this.Scene;
                this.SceneW.GUID = Guid.NewGuid().ToString();
                this.SceneW.NodeHierarchy = this.FSkeleton;
                // For example, C:\models\a.fbx gives C:\models\a.fbm, which is created if it is
                // missing.
                this.SceneW.FbmFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFileNameWithoutExtension(file) + ".fbm");
                Directory.CreateDirectory(this.SceneW.FbmFolder);

                if (this.FBakeAnims[0]) this.BakeAnimStacks();
                this.SceneW.LastSuccess = "Imported " + this.SceneW.FbxFileName;
                this.Report(LogType.Message, this.SceneW.LastSuccess);
            }
            catch (Exception e)
            {
                this.FImporting[0] = false;
                this.FBakingAnims[0] = false;
                this.Report(LogType.Error, e.Message);
            }
        }

        /// <summary>Gives the node and, depth-first, its children the next joint ids.</summary>
        private FBXJoint AddJoint(FbxNode* node)
        {
            // The post-increment hands the parent its id before its children are visited, so ids
            // follow pre-order: root 0, its first child 1, that child's first child 2.
            var joint = new FBXJoint(this.JointID++, node->GetName());
            joint.AttachedNode = node;
            joint.BaseTransform = node->EvaluateLocalTransform();
            for (int i = 0; i < node->GetChildCount(); i++)
            {
                joint.AddChild(this.AddJoint(node->GetChild(i)));
            }
            return joint;
        }

        /// <summary>
        /// Writes each AnimStack to FbmFolder/name.fbba: sample size, sample count and sample rate,
        /// then per joint id the global transforms sampled over the stack's time span.
        /// </summary>
        private void BakeAnimStacks()
        {
            this.FBakingAnims[0] = true;
            int fps = this.FBakeFPS[0];
            for (int s = 0; s < this.Scene->GetSrcObjectCount<FbxAnimStack>(); s++)
            {
                var stack = this.Scene->GetSrcObject<FbxAnimStack>(s);
                this.Scene->SetCurrentAnimationStack(stack);
                var span = stack->GetLocalTimeSpan();
                double start = span.GetStart().GetSecondDouble();
                // One sample for each frame, both ends included, and never fewer than 2. For 0 to
                // 2 s at 30 fps: ceil(60 - 1e-9) + 1 = 61. The 1e-9 keeps a product that lands
                // just above a whole number from adding one more sample.
                int count = Math.Max(2, (int)Math.Ceiling((span.GetStop().GetSecondDouble() - start) * fps - 1e-9) + 1);

                using (var w = new BinaryWriter(File.Create(Path.Combine(this.SceneW.FbmFolder, stack->GetName() + ".fbba"))))
                {
                    // 64 is the byte size of one sample, 16 float32 values.
                    w.Write(64);
                    w.Write(count);
                    w.Write(fps);
                    // After the 12-byte header the joint blocks follow in id order, so joint n's
                    // block starts at 12 + n * count * 64.
                    this.BakeJoint(w, (FBXJoint)this.FSkeleton.Root, start, count, fps);
                }
                this.Report(LogType.Message, "Baked " + stack->GetName() + ": " + count + " samples");
            }
            this.FBakingAnims[0] = false;
        }

        /// <summary>Writes the joint's samples, then its children's, which is the order of their ids.</summary>
        private void BakeJoint(BinaryWriter w, FBXJoint joint, double start, int count, int fps)
        {
            var time = new FbxTime();
            for (int i = 0; i < count; i++)
            {
                time.SetSecondDouble(start + i / (double)fps);
                var m = joint.AttachedNode->EvaluateGlobalTransform(time);
                // Row by row: k = 5 writes m[1, 1].
                for (int k = 0; k < 16; k++) w.Write((float)m[k / 4, k % 4]);
            }
            foreach (FBXJoint child in joint.Children)
            {
                this.BakeJoint(w, child, start, count, fps);
            }
        }

        private void Report(LogType type, string text)
        {
            this.SceneW.LastMessage = text;
            // LastError changes only on errors, so it keeps the last error through later messages.
            if (type == LogType.Error) this.SceneW.LastError = text;
            this.FLogger.Log(type, text);
        }
    }
}
