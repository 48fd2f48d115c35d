/*
 * Turns an FBX scene input into vertex, blend-shape and skinning byte streams for a mesh node, and
 * runs the heavy work on the scene's shared FBX thread context rather than inline. Evaluate
 * watches the scene's GUID and the Re-evaluate bang. When the context is idle, it discards the
 * previous staging buffers and hands FBXEvaluateVertices to the context as its Action. On a later
 * frame in which VertsEvalFinished is true, it copies the three staging MemoryStreams into the
 * output streams. InsertVertexLayout builds a keyed vertex layout whose byte offsets accumulate
 * the sizes of the components already added.
 */
namespace VVVV.Nodes.FBX
{
    using fbxsdk;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Drawing;
    using System.IO;
    using System.Runtime.InteropServices.ComTypes;
    using System.Windows.Forms;
    using VVVV.FBX;
    using VVVV.PluginInterfaces.V1;
    using VVVV.PluginInterfaces.V2;
    using VVVV.Utils.VMath;

    [PluginInfo(Name="Mesh", Category="FBX", Author="cynomex", Tags="import, scene, asset")]
    public partial class FBXMeshNode : IPluginEvaluate, IDisposable, IPartImportsSatisfiedNotification
    {
        [Input("Scene")]
        public Pin<FBXSceneWrapper> FScene;
        [Input("Node Path")]
        public Pin<string> FNodePath;
        [Input("Recursive", DefaultBoolean=true)]
        public Pin<bool> FRecursive;
        [Input("Source UV Layer for Tangents")]
        public Pin<int> FTanLayer;
        [Input("Overwrite Existing Tangents")]
        public Pin<bool> FTanOverWrite;
        [Input("Generate Normals")]
        public Pin<bool> FCalcNorm;
        [Input("CW Winding For Generated Normals")]
        public Pin<bool> FGenNormCW;
        [Input("Inverse Normals")]
        public Pin<bool> FInvNorm;
        [Input("Allocate PREVPOS Component")]
        public Pin<bool> FAllocPrevPos;
        [Input("Allocate INSTANCEID Component")]
        public Pin<bool> FAllocIID;
        [Input("Max Skinning Weights per Vertex", DefaultValue=7.0)]
        public Pin<int> FMaxWpV;
        [Input("Re-evaluate", IsBang=true)]
        public Pin<bool> FEval;
        [Output("Mesh Path", Order=0)]
        public ISpread<string> FMeshPath;
        [Output("Vertices", Order=1)]
        public ISpread<Stream> FVertices;
        [Output("Vertex Count", Order=2)]
        public ISpread<int> FVertCount;
        [Output("Mesh Offset", Order=3)]
        public ISpread<int> FMeshOffs;
        [Output("Vertex Flags", Order=4)]
        public ISpread<uint> FVertFlags;
        [Output("Vertex Layout", Order=5)]
        public ISpread<VertexComponent> FVertexLayout;
        [Output("Vertex Size", Order=8)]
        public ISpread<int> FVertSize;
        [Output("Has Texture Coordinates", Order=9)]
        public ISpread<bool> FHasUV;
        [Output("UV Layers", Order=10, BinOrder=11)]
        public ISpread<ISpread<string>> FUVLayers;
        [Output("Bounding Box Min", Order=12)]
        public ISpread<Vector3D> FBBMin;
        [Output("Bounding Box Max", Order=13)]
        public ISpread<Vector3D> FBBMax;
        [Output("Has Skinning", Order=14)]
        public ISpread<bool> FHasSkinning;
        [Output("Bone Bindings", Order=15, BinOrder=16)]
        public ISpread<ISpread<SkinningBoneBinding>> FBoneBindings;
        [Output("Skinning Data", Order=23)]
        public ISpread<Stream> FSkinning;
        [Output("Weight Count", Order=24)]
        public ISpread<int> FWeightCount;
        [Output("Has BlendShapes", Order=25)]
        public ISpread<bool> FHasBlendShapes;
        [Output("Shapes", Order=26)]
        public ISpread<Stream> FShapes;
        [Output("Shape Metadata", Order=27)]
        public ISpread<ShapeData> FShapeMeta;
        [Output("Evaluated", Order=29)]
        public ISpread<bool> FEvaled;
        [Output("Error", IsBang=true, Order=30)]
        public ISpread<string> FError;
        /// <summary>
        /// Staging buffers that Evaluate copies into the Vertices, Shapes and Skinning outputs;
        /// they are disposed before each newly queued evaluation.
        /// </summary>
        private MemoryStream VerticesThread;
        private MemoryStream ShapesThread;
        private MemoryStream SkinningThread;
        private Dictionary<string, int> MaterialNodeOffsets;
        /// <summary>
        /// Keyed by component name plus semantic index; see InsertVertexLayout for how offsets are
        /// assigned.
        /// </summary>
        private Dictionary<string, VertexComponent> VertexLayout;
        private string PrevSceneGUID;
        private bool VertsEvalFinished;
        /// <summary>
        /// Latches a re-evaluation request so that a scene change or bang seen while the thread
        /// context is busy is acted on once it becomes idle.
        /// </summary>
        private bool ReadyToWork;
        private int BoneBindingIdOffs;

        [ImportingConstructor]
        public FBXMeshNode(IPluginHost host)
        {
            this.MaterialNodeOffsets = new Dictionary<string, int>();
            this.VertexLayout = new Dictionary<string, VertexComponent>();
            this.PrevSceneGUID = "";
        }

        public virtual void OnImportsSatisfied()
        {
            // Default 40-byte layout: 12+12 bytes for POSITION and NORMAL, then four 4-byte UInts
            // at offsets 24, 28, 32 and 36, ending at 36+4=40, which matches the Vertex Size set
            // below.
            this.FVertexLayout.SliceCount = 6;
            this.FVertexLayout[0] = new VertexComponent("POSITION", "R32G32B32_Float", 12, 0, 0);
            this.FVertexLayout[1] = new VertexComponent("NORMAL", "R32G32B32_Float", 12, 12, 0);
            this.FVertexLayout[2] = new VertexComponent("SUBSETID", "R32_UInt", 4, 24, 0);
            this.FVertexLayout[3] = new VertexComponent("MATERIALID", "R32_UInt", 4, 28, 0);
            this.FVertexLayout[4] = new VertexComponent("SUBSETVERTEXID", "R32_UInt", 4, 32, 0);
            this.FVertexLayout[5] = new VertexComponent("FEATUREFLAGS", "R32_UInt", 4, 36, 0);
            this.FVertSize[0] = 40;
        }

        public virtual void Evaluate(int SpreadMax)
        {
            // Only slice 0 of the scene spread is used; without a connected, non-null scene the
            // outputs keep their last values.
            if (this.FScene.IsConnected && this.FScene.SliceCount > 0 && this.FScene[0] != null)
            {
                string pSceneGUID = this.FScene[0].GUID;
                // A new GUID or the bang only arms ReadyToWork; the GUID is recorded even when the
                // context is busy, so the request survives in the latch rather than in the GUID
                // comparison.
                if (!this.PrevSceneGUID.Equals(pSceneGUID) || this.FEval[0])
                {
                    this.ReadyToWork = true;
                }
                this.PrevSceneGUID = pSceneGUID;
                // Nothing is queued or copied while the shared context is working, so this node
                // never swaps its Action during another job.
                if (!this.FScene[0].FBXThreadContext.Working)
                {
                    if (this.ReadyToWork)
                    {
                        this.ReadyToWork = false;
                        this.VertsEvalFinished = false;
                        // Releases the previous run's staging streams before a new evaluation is
                        // queued.
                        if (this.VerticesThread != null)
                        {
                            this.VerticesThread.Dispose();
                            if (this.ShapesThread != null)
                            {
                                this.ShapesThread.Dispose();
                            }
                            if (this.SkinningThread != null)
                            {
                                this.SkinningThread.Dispose();
                            }
                        }
                        if (this.MaterialNodeOffsets != null)
                        {
                            this.MaterialNodeOffsets.Clear();
                        }
                        // Evaluated stays false from the moment work is queued until the copy step
                        // below completes.
                        this.FEvaled[0] = false;
                        // The Action is assigned before Set is raised, so the context picks up
                        // this node's callback when signalled.
                        this.FScene[0].FBXThreadContext.Action = this.FBXEvaluateVertices;
                        this.FScene[0].FBXThreadContext.Set = true;
                    }
                    // VertsEvalFinished was cleared above whenever work was queued, so the copy
                    // happens on a later frame and exactly once per finished run.
                    if (this.VertsEvalFinished)
                    {
                        this.VertsEvalFinished = false;
                        this.FEvaled[0] = true;
                        // Output streams are reused across runs; SetLength to the source length
                        // drops leftover bytes, e.g. a previous 4000-byte result followed by a
                        // 2400-byte one leaves exactly 2400 bytes.
                        if (this.FVertices[0] == null)
                        {
                            this.FVertices[0] = new MemoryStream();
                        }
                        this.FVertices[0].Position = 0;
                        this.FVertices[0].SetLength(this.VerticesThread.Length);
                        this.FVertices[0].Position = 0;
                        this.VerticesThread.Position = 0;
                        this.VerticesThread.CopyTo(this.FVertices[0]);
                        // Both the staging and output streams end at position 0, so later readers
                        // start from the beginning.
                        this.VerticesThread.Position = 0;
                        if (this.FShapes[0] == null)
                        {
                            this.FShapes[0] = new MemoryStream();
                        }
                        this.FShapes[0].Position = 0;
                        this.FShapes[0].SetLength(this.ShapesThread.Length);
                        this.FShapes[0].Position = 0;
                        this.ShapesThread.Position = 0;
                        this.ShapesThread.CopyTo(this.FShapes[0]);
                        this.ShapesThread.Position = 0;
                        if (this.FSkinning[0] == null)
                        {
                            this.FSkinning[0] = new MemoryStream();
                        }
                        this.FSkinning[0].Position = 0;
                        this.FSkinning[0].SetLength(this.SkinningThread.Length);
                        this.FSkinning[0].Position = 0;
                        this.SkinningThread.Position = 0;
                        this.SkinningThread.CopyTo(this.FSkinning[0]);
                        this.SkinningThread.Position = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a component only if its key is new: name "TEXCOORD" with semid 1 gives key
        /// "TEXCOORD1", and a repeat of it is ignored. The offset is the sum of the sizes already
        /// present, e.g. after 12-byte and 12-byte entries the next gets offset 24.
        /// </summary>
        private void InsertVertexLayout(string name, string format, int size, int semid)
        {
            if (this.VertexLayout == null)
            {
                this.VertexLayout = new Dictionary<string, VertexComponent>();
            }
            string key = name + semid;
            if (!this.VertexLayout.ContainsKey(key))
            {
                int offset = 0;
                foreach (VertexComponent component in this.VertexLayout.Values)
                {
                    offset += component.Size;
                }
                this.VertexLayout.Add(key, new VertexComponent(name, format, size, offset, semid));
            }
        }

        /// <summary>
        /// Resources are released only on an explicit Dispose call, not from a finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
