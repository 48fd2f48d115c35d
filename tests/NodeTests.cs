/*
 * Exercises the FBX nodes through the Host class, which creates each node and runs its frames.
 * Import creates an FBXFileNode host followed by one host per requested node type, and connects
 * each node's Scene input to the file node's Scene output. It then sets the file and baking pins
 * and lets an optional setup change the last host's pins. After that it pulses Reload for one
 * frame and runs frames until a scene or an error appears, plus five more. Frames evaluates every
 * host in order, and while the file node reports its thread as busy, it keeps re-evaluating only
 * that node. The checks then read output pins by name, and some of them write files beside the
 * assembly or into the scene's fbm folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VVVV.FBX;
using VVVV.Hosting;
using VVVV.Nodes.FBX;
using VVVV.PluginInterfaces.V2;
using VVVV.SkeletonInterfaces;
using VVVV.Utils.VMath;
using Xunit;

public class NodeTests
{
    /// <summary>
    /// The folder of the test assembly; test.fbx and test-binary.fbx are looked up there, and
    /// broken.fbx is written there.
    /// </summary>
    static readonly string Dir = Path.GetDirectoryName(typeof(NodeTests).Assembly.Location);

    /// <summary>FBXFile and the given nodes, connected, after the file's import and the frames that follow it.</summary>
    static Host[] Import(string file, Action<Host> setup, params Type[] nodes)
    {
        StaticProps.MessageShown = true;
        var fbx = new Host(typeof(FBXFileNode));
        // The file node is always hosts[0], and the other nodes follow in the order given, so
        // hosts.Last() is the last node type, or the file node itself when no type is passed.
        var hosts = new[] { fbx }.Concat(nodes.Select(t => new Host(t))).ToArray();
        foreach (var h in hosts.Skip(1)) h.Connect(fbx, "Scene", "Scene");
        fbx.Pin<string>("Filename")[0] = Path.Combine(Dir, file);
        fbx.Pin<bool>("Bake AnimStacks")[0] = true;
        // Setup runs before the first frame, so the pin values it sets are already in place on the
        // frame that starts the import.
        setup?.Invoke(hosts.Last());
        // Reload is true for exactly one frame of the file node and is then cleared, making it a
        // one-frame pulse.
        fbx.Pin<bool>("Reload")[0] = true;
        fbx.Frame();
        fbx.Pin<bool>("Reload")[0] = false;
        // Waits at most 500 rounds for either a scene or an error text. The five rounds that
        // follow let the connected nodes evaluate against the new scene.
        Frames(hosts, 500, () => fbx.Pin<FBXSceneWrapper>("Scene")[0] != null || fbx.Pin<string>("FBX Error")[0] != null);
        Frames(hosts, 5);
        return hosts;
    }

    static void Frames(Host[] hosts, int most, Func<bool> until = null)
    {
        // The condition is checked before each round, so a condition that is already true runs no
        // rounds, and a null condition runs all `most` rounds.
        for (int i = 0; i < most && until?.Invoke() != true; i++)
        {
            foreach (var h in hosts) h.Frame();
            // While the file node reports its thread as busy, only that node is evaluated, every 5
            // ms. The other nodes see the result only in the next round.
            while (hosts[0].Pin<bool>("FBX Thread is Busy")[0])
            {
                Thread.Sleep(5);
                hosts[0].Frame();
            }
        }
    }

    /// <summary>
    /// Uses row vectors with the offset in the fourth row, so [3, 0] and [3, 1] read a transform's
    /// x and y translation.
    /// </summary>
    static Matrix4x4 Translation(double x, double y, double z) { return new Matrix4x4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1); }

    [Fact]
    public void JointCombinedTransformFollowsAncestorsAndDeepCopy()
    {
        var root = new FBXJoint(0, "root");
        var child = new FBXJoint(1, "child");
        var grandchild = new FBXJoint(2, "grandchild");
        root.AddChild(child);
        child.AddChild(grandchild);
        child.BaseTransform = Translation(0, 1, 0);
        // The child is moved by y = 1, and the grandchild's combined transform carries that
        // offset. Moving the root by x = 5 then shows up in the grandchild as well.
        Assert.Equal(1, grandchild.CombinedTransform[3, 1]);
        root.BaseTransform = Translation(5, 0, 0);
        Assert.Equal(5, grandchild.CombinedTransform[3, 0]);
        // The copy is taken before the root is reset. Its combined transform still reads (5, 1),
        // so it does not follow later changes to the original.
        var copy = root.DeepCopy().Children[0].Children[0];
        root.BaseTransform = VMath.IdentityMatrix;
        Assert.Equal("grandchild", copy.Name);
        Assert.Equal(new[] { 5.0, 1 }, new[] { copy.CombinedTransform[3, 0], copy.CombinedTransform[3, 1] });
    }

    [Fact]
    public void FileImportsHierarchyVersionAndBakedStack()
    {
        var fbx = Import("test.fbx", null)[0];
        var scene = fbx.Pin<FBXSceneWrapper>("Scene")[0];
        Assert.Equal("7.4.0", fbx.Pin<string>("Version")[0]);
        Assert.Equal("TestScene", fbx.Pin<string>("Scene Name")[0]);
        var joints = scene.NodeHierarchy.JointTable.Values.ToList();
        // JointTable is filled depth-first from the root, so this order is RootNode, Body, Hips,
        // Spine. The root has no parent, which the ?? turns into -1, and Spine is a child of Hips
        // (id 2).
        Assert.Equal(new[] { "RootNode", "Body", "Hips", "Spine" }, joints.Select(j => j.Name));
        Assert.Equal(new[] { 0, 1, 2, 3 }, joints.Select(j => j.Id));
        Assert.Equal(new[] { -1, 0, 0, 2 }, joints.Select(j => j.Parent?.Id ?? -1));
        Assert.Equal(1, joints[3].BaseTransform[3, 1]);
        using (var baked = File.OpenRead(Path.Combine(scene.FbmFolder, "Take1.fbba")))
        {
            // The baked file starts with three 4-byte ints, which makes a 12-byte header. The body
            // is then 4 * 31 * 64 = 7936 bytes, for a total of 7948.
            Assert.Equal(new[] { 64, 31, 30 }, Enumerable.Range(0, 3).Select(i => FBXUtils.ReadInt(baked)));
            Assert.Equal(12 + 4 * 31 * 64, baked.Length);
        }
    }

    [Fact]
    public void FileErrorsAndBinaryTwin()
    {
        File.WriteAllText(Path.Combine(Dir, "broken.fbx"), "not an fbx file");
        var fbx = Import("broken.fbx", null)[0];
        Assert.Null(fbx.Pin<FBXSceneWrapper>("Scene")[0]);
        // The import of a plain-text file ends with an error text and leaves the Scene slice null.
        Assert.Contains("not an FBX file", fbx.Pin<string>("FBX Error")[0]);

        var ascii = Import("test.fbx", null, typeof(FBXMeshNode))[1];
        var binary = Import("test-binary.fbx", null, typeof(FBXMeshNode))[1];
        // Index [1] is the mesh node. The ASCII and binary versions of the file must produce
        // byte-identical vertex buffers.
        Assert.Equal(((MemoryStream)ascii.Pin<Stream>("Vertices")[0]).ToArray(), ((MemoryStream)binary.Pin<Stream>("Vertices")[0]).ToArray());
    }

    [Fact]
    public void EvaluateTransformsBlendsSamplesPerSlice()
    {
        // The time slice 0.5 / 30 + 0.5 comes to about 0.5167 and gives Spine an x of 1.55. Slice
        // 1, at time 0, gives 0. The output spread gets one skeleton for each time slice.
        var hosts = Import("test.fbx", h => { h.Pin<double>("Time").SliceCount = 2; h.Pin<double>("Time")[0] = 0.5 / 30 + 0.5; h.Pin<double>("Time")[1] = 0; }, typeof(FBXEvaluateTransformsNode));
        var node = hosts[1];
        var skeletons = node.Pin<Skeleton>("Node Transform Hierarchy");
        Assert.Equal(2, skeletons.SliceCount);
        Assert.Equal(1.55, skeletons[0].JointTable["Spine"].CombinedTransform[3, 0], 4);
        Assert.Equal(0, skeletons[1].JointTable["Spine"].CombinedTransform[3, 0], 4);
        Assert.Equal(new[] { -1, 0, 0, 2 }, Enumerable.Range(0, 4).Select(i => node.Pin<int>("Joint Parent ID's")[i]));

        // With Relative on, a time of 0.5 gives Spine x = 1.5 and reports an Absolute Time of 0.5.
        node.Pin<bool>("Relative")[0] = true;
        node.Pin<double>("Time")[0] = 0.5;
        Frames(hosts, 1);
        Assert.Equal(1.5, skeletons[0].JointTable["Spine"].CombinedTransform[3, 0], 4);
        Assert.Equal(0.5, node.Pin<double>("Absolute Time")[0], 4);
        // Growing Time to three slices grows the output to three skeletons; slice 2, set to 0.5,
        // matches slice 0.
        node.Pin<double>("Time").SliceCount = 3;
        node.Pin<double>("Time")[2] = 0.5;
        Frames(hosts, 1);
        Assert.Equal(1.5, skeletons[2].JointTable["Spine"].CombinedTransform[3, 0], 4);

        // Another entry reads its own file; one whose header is bad leaves the joints as they were.
        var folder = hosts[0].Pin<FBXSceneWrapper>("Scene")[0].FbmFolder;
        var other = File.ReadAllBytes(Path.Combine(folder, "Take1.fbba"));
        // Copies Take1's bytes and writes the float 7 at offsets 12 + 5952 + 960 + 48 = 6972 and
        // 12 + 5952 + 1024 + 48 = 7036. Picking Other must then move Spine to x = 7.
        BitConverter.GetBytes(7f).CopyTo(other, 12 + 3 * 31 * 64 + 15 * 64 + 48);
        BitConverter.GetBytes(7f).CopyTo(other, 12 + 3 * 31 * 64 + 16 * 64 + 48);
        File.WriteAllBytes(Path.Combine(folder, "Other.fbba"), other);
        // Overwrites the second header int (bytes 4 to 7, which read 31 in Take1) with 1, so Bad's
        // header no longer matches. Picking Bad must then leave Spine at 7.
        BitConverter.GetBytes(1).CopyTo(other, 4);
        File.WriteAllBytes(Path.Combine(folder, "Bad.fbba"), other);
        // Other.fbba is kept open for reading while it is picked and evaluated. The expected 7
        // shows that the node can still read the file while another reader holds it open.
        using (File.OpenRead(Path.Combine(folder, "Other.fbba")))
        {
            node.Pick("AnimStack", "Other");
            Frames(hosts, 1);
        }
        Assert.Equal(7, skeletons[0].JointTable["Spine"].CombinedTransform[3, 0], 4);
        node.Pick("AnimStack", "Bad");
        Frames(hosts, 1);
        Assert.Equal(7, skeletons[0].JointTable["Spine"].CombinedTransform[3, 0], 4);
        File.Delete(Path.Combine(folder, "Other.fbba"));
        File.Delete(Path.Combine(folder, "Bad.fbba"));
    }

    [Fact]
    public void MeshWritesVerticesSkinningAndShapes()
    {
        var mesh = Import("test.fbx", null, typeof(FBXMeshNode))[1];
        Assert.Equal("", mesh.Pin<string>("Error")[0]);
        Assert.Equal(12, mesh.Pin<int>("Vertex Count")[0]);
        // Nine components whose offsets rise by 12, 12, 8, 12, 12, 4, 4, 4 bytes. The last one
        // starts at 68 and takes 4 bytes, which makes the vertex size 72.
        Assert.Equal(new[] { 0, 12, 24, 32, 44, 56, 60, 64, 68 }, Enumerable.Range(0, 9).Select(i => mesh.Pin<VertexComponent>("Vertex Layout")[i].Offset));
        Assert.Equal(72, mesh.Pin<int>("Vertex Size")[0]);
        var v = new BinaryReader(mesh.Pin<Stream>("Vertices")[0]);
        // 72 * 2 is the start of vertex 2; its first eight floats are read in layout order.
        v.BaseStream.Position = 72 * 2;
        Assert.Equal(new[] { 1f, 1, 0, 0, 0, 1, 1, 1 }, Enumerable.Range(0, 8).Select(i => v.ReadSingle()));
        Assert.Equal(new Vector3D(1, 2, 0), mesh.Pin<Vector3D>("Bounding Box Max")[0]);
        // Slice 0 holds the mesh's list of bindings. Binding 1 points at bone id 3, which is
        // Spine's id in the joint table.
        Assert.Equal(3, mesh.Pin<ISpread<SkinningBoneBinding>>("Bone Bindings")[0][1].BoneId);

        // Vertex 2 is control point 2: Spine (binding 1) 0.75 first, then Hips 0.25.
        Assert.Equal(2, mesh.Pin<int>("Weight Count")[0]);
        var s = new BinaryReader(mesh.Pin<Stream>("Skinning Data")[0]);
        // Each vertex takes 16 bytes here: two index/weight pairs of an int and a float, one pair
        // per weight. So 2 * 16 is the start of vertex 2.
        s.BaseStream.Position = 2 * 16;
        Assert.Equal(Tuple.Create(1, 0.75f, 0, 0.25f), Tuple.Create(s.ReadInt32(), s.ReadSingle(), s.ReadInt32(), s.ReadSingle()));

        // Vertex 8 is control point 4, which the shape raises by 0.5.
        var shape = mesh.Pin<ShapeData>("Shape Metadata")[0];
        // A shape takes 144 bytes, which is 12 vertices * 12 bytes. At offset 0 there is one
        // shape, so 8 * 12 is vertex 8's three floats in that shape.
        Assert.Equal(Tuple.Create(0, 144, 1), Tuple.Create(shape.FirstShapeOffset, shape.ShapeSize, shape.ShapeCount));
        var o = new BinaryReader(mesh.Pin<Stream>("Shapes")[0]);
        o.BaseStream.Position = 8 * 12;
        Assert.Equal(new[] { 0f, 0.5f, 0 }, Enumerable.Range(0, 3).Select(i => o.ReadSingle()));
    }

    [Fact]
    public void MeshGeneratesNormalsAndAllocatesPrevPos()
    {
        var mesh = Import("test.fbx", h => { h.Pin<bool>("Generate Normals")[0] = h.Pin<bool>("CW Winding For Generated Normals")[0] = h.Pin<bool>("Allocate PREVPOS Component")[0] = true; }, typeof(FBXMeshNode))[1];
        // With generated normals and the PREVPOS component turned on, each vertex grows from 72 to
        // 84 bytes, so 84 + n is byte n of vertex 1.
        Assert.Equal(84, mesh.Pin<int>("Vertex Size")[0]);
        var v = new BinaryReader(mesh.Pin<Stream>("Vertices")[0]);
        v.BaseStream.Position = 84 + 12;
        Assert.Equal(new[] { 0f, 0, -1 }, Enumerable.Range(0, 3).Select(i => v.ReadSingle()));
        v.BaseStream.Position = 84 + 56;
        Assert.Equal(new[] { 1f, -1, 0 }, Enumerable.Range(0, 3).Select(i => v.ReadSingle()));
    }

    [Fact]
    public void MeshRemovesBadPolygonsAndFollowsNodePath()
    {
        var hosts = Import("test.fbx", null, typeof(FBXMeshNode));
        // The option is set on the file node, and Reload stays true until the Scene slice holds a
        // new object rather than the first one. Only then is Reload cleared.
        hosts[0].Pin<bool>("Remove Bad Polygons")[0] = true;
        hosts[0].Pin<bool>("Reload")[0] = true;
        var first = hosts[0].Pin<FBXSceneWrapper>("Scene")[0];
        Frames(hosts, 500, () => hosts[0].Pin<FBXSceneWrapper>("Scene")[0] != first);
        hosts[0].Pin<bool>("Reload")[0] = false;
        Frames(hosts, 5);
        var mesh = hosts[1];
        // With bad polygons removed, the vertex count drops from 12 to 9.
        Assert.Equal(9, mesh.Pin<int>("Vertex Count")[0]);

        mesh.Pin<string>("Node Path")[0] = "Hips";
        mesh.Pin<bool>("Recursive")[0] = false;
        mesh.Pin<bool>("Re-evaluate")[0] = true;
        Frames(hosts, 5);
        // Hips read non-recursively yields no mesh paths, so the Mesh Path spread ends up with
        // zero slices.
        Assert.Equal(0, mesh.Pin<string>("Mesh Path").SliceCount);

        mesh.Pin<string>("Node Path")[0] = "Hips/Nothing";
        Frames(hosts, 5);
        // A path that names no node gives an error text that contains the path, and Evaluated
        // stays false.
        Assert.Contains("Hips/Nothing", mesh.Pin<string>("Error")[0]);
        Assert.False(mesh.Pin<bool>("Evaluated")[0]);
    }

    [Fact]
    public void MaterialsListPropertiesAndTextures()
    {
        var materials = Import("test.fbx", null, typeof(FBXMaterialSplitNode))[1];
        Assert.Equal("Skin", materials.Pin<string>("Name")[0]);
        Assert.Equal("phong", materials.Pin<string>("Shading Model")[0]);
        var diffuse = materials.Pin<ISpread<MaterialProperty>>("Properties")[0][0];
        Assert.Equal("DiffuseColor", diffuse.Name);
        Assert.Equal(new[] { 0.8, 0.2, 0.1 }, diffuse.Values);
        Assert.Equal(new[] { "textures/skin.png" }, diffuse.TexturePaths);
    }

    [Fact]
    public void SceneExplorerShowsAndHidesTrees()
    {
        // The setup applies to the last host, which is the explorer node. The window is found in
        // the scene thread context's Forms under the key "SceneExplorer".
        var hosts = Import("test.fbx", h => h.Pin<bool>("Show Window")[0] = true, typeof(FBXSceneExplorerNode));
        var window = (FBXSceneExplorerWindow)hosts[0].Pin<FBXSceneWrapper>("Scene")[0].FBXThreadContext.Forms["SceneExplorer"];
        Assert.True(window.Visible);
        var root = window.SceneTreeNode.Nodes[0];
        Assert.StartsWith("RootNode", root.Text);
        // RootNode's second child is Hips, whose first child is Spine, matching the parent ids
        // checked in FileImportsHierarchyVersionAndBakedStack.
        Assert.StartsWith("Spine (eSkeleton)", root.Nodes[1].Nodes[0].Text);
        var objects = window.ObjectTreeNode.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();
        Assert.Contains("FbxSurfaceMaterial Skin", objects);
        Assert.Contains("FbxMesh Body", objects);

        // Turning Show Window off hides the same window instance within five rounds.
        hosts[1].Pin<bool>("Show Window")[0] = false;
        Frames(hosts, 5);
        Assert.False(window.Visible);
    }
}
