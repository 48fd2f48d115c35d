// The example start: does vvvv's part for the five FBX nodes.
// Usage: Example.exe file.fbx [Mesh's Node Path] [EvaluateTransforms' times...]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using VVVV.FBX;
using VVVV.Hosting;
using VVVV.Nodes.FBX;
using VVVV.PluginInterfaces.V2;
using VVVV.SkeletonInterfaces;
using VVVV.Utils.VMath;

static class Program
{
    static void Main(string[] args)
    {
        var file = new Host(typeof(FBXFileNode));
        var transforms = new Host(typeof(FBXEvaluateTransformsNode));
        var mesh = new Host(typeof(FBXMeshNode));
        var materials = new Host(typeof(FBXMaterialSplitNode));
        var explorer = new Host(typeof(FBXSceneExplorerNode));
        var nodes = new[] { file, transforms, mesh, materials, explorer };
        foreach (var node in nodes.Skip(1)) node.Connect(file, "Scene", "Scene");

        file.Pin<string>("Filename")[0] = args[0];
        file.Pin<bool>("Bake AnimStacks")[0] = true;
        if (args.Length > 1) mesh.Pin<string>("Node Path")[0] = args[1];
        var time = transforms.Pin<double>("Time");
        time.SliceCount = Math.Max(1, args.Length - 2);
        for (int i = 2; i < args.Length; i++) time[i - 2] = double.Parse(args[i], CultureInfo.InvariantCulture);

        file.Pin<bool>("Reload")[0] = true;
        file.Frame();
        file.Pin<bool>("Reload")[0] = false;
        var scene = file.Pin<FBXSceneWrapper>("Scene");
        Func<bool> done = () => !file.Pin<bool>("FBX Thread is Busy")[0]
            && (mesh.Pin<bool>("Evaluated")[0] || mesh.Pin<string>("Error")[0] != "" || scene[0] == null && file.Pin<string>("FBX Error")[0] != null);
        for (int i = 0; i < 3000 && (i < 3 || !done()); i++) Frames(nodes);

        Console.WriteLine("== FBXFile: Version {0}, Scene Name \"{1}\"; Message: {2}; Error: {3}; Success: {4}", file.Pin<string>("Version")[0],
            file.Pin<string>("Scene Name")[0], file.Pin<string>("FBX Message")[0], file.Pin<string>("FBX Error")[0], file.Pin<string>("FBX Success")[0]);
        if (scene[0] == null) return;
        foreach (var baked in Directory.GetFiles(scene[0].FbmFolder, "*.fbba"))
        {
            var header = new BinaryReader(File.OpenRead(baked));
            Console.WriteLine("baked {0}: sample size {1}, {2} samples at {3} fps, {4} bytes", Path.GetFileName(baked), header.ReadInt32(), header.ReadInt32(), header.ReadInt32(), header.BaseStream.Length);
            header.Close();
        }

        Console.WriteLine("== EvaluateTransforms");
        var skeletons = transforms.Pin<Skeleton>("Node Transform Hierarchy");
        for (int s = 0; s < skeletons.SliceCount; s++)
        {
            Console.WriteLine("Time {0} -> Absolute Time {1}", time[s], transforms.Pin<double>("Absolute Time")[s]);
            foreach (var joint in skeletons[s].JointTable.Values)
            {
                Console.WriteLine("  {0} {1} (parent {2}) base {3} combined {4}", joint.Id, joint.Name, joint.Parent != null ? joint.Parent.Id : -1, joint.BaseTransform, joint.CombinedTransform);
            }
        }

        Console.WriteLine("== Mesh: Error \"{0}\", Vertex Size {1}, Weight Count {2}, layout {3}", mesh.Pin<string>("Error")[0], mesh.Pin<int>("Vertex Size")[0], mesh.Pin<int>("Weight Count")[0],
            string.Join(" ", Enumerable.Range(0, mesh.Pin<VertexComponent>("Vertex Layout").SliceCount).Select(i => mesh.Pin<VertexComponent>("Vertex Layout")[i]).Select(c => c.Semantic + c.SemanticIndex + "@" + c.Offset)));
        for (int m = 0; m < mesh.Pin<string>("Mesh Path").SliceCount && mesh.Pin<bool>("Evaluated")[0]; m++)
        {
            var shape = mesh.Pin<ShapeData>("Shape Metadata")[m];
            Console.WriteLine("mesh {0}: {1} vertices from {2}, flags {3}, UV layers [{4}], box {5}..{6}, shapes {7} x {8} bytes from {9}", mesh.Pin<string>("Mesh Path")[m], mesh.Pin<int>("Vertex Count")[m],
                mesh.Pin<int>("Mesh Offset")[m], mesh.Pin<uint>("Vertex Flags")[m], string.Join(", ", Slices(mesh.Pin<ISpread<string>>("UV Layers")[m])), mesh.Pin<Vector3D>("Bounding Box Min")[m],
                mesh.Pin<Vector3D>("Bounding Box Max")[m], shape.ShapeCount, shape.ShapeSize, shape.FirstShapeOffset);
            foreach (var b in Slices(mesh.Pin<ISpread<SkinningBoneBinding>>("Bone Bindings")[m]))
            {
                Console.WriteLine("  bone {0} (joint {1}) link {2}", b.NodePath, b.BoneId, b.BoneTransformLink);
            }
        }
        foreach (var stream in new[] { "Vertices", "Skinning Data", "Shapes" })
        {
            var data = mesh.Pin<Stream>(stream)[0] as MemoryStream;
            var words = data == null ? new string[0] : Enumerable.Range(0, (int)Math.Min(data.Length / 4, 30)).Select(i => BitConverter.ToSingle(data.GetBuffer(), i * 4).ToString("0.###"));
            Console.WriteLine("{0} ({1} bytes): {2}", stream, data?.Length, string.Join(" ", words));
        }

        Console.WriteLine("== Materials");
        for (int m = 0; m < materials.Pin<string>("Name").SliceCount; m++)
        {
            Console.WriteLine("{0}: {1}, multilayer {2}", materials.Pin<string>("Name")[m], materials.Pin<string>("Shading Model")[m], materials.Pin<bool>("Multilayer")[m]);
            foreach (var p in Slices(materials.Pin<ISpread<MaterialProperty>>("Properties")[m]))
            {
                Console.WriteLine("  {0} = [{1}] {2}", p.Name, string.Join(", ", p.Values), string.Join(", ", p.TexturePaths));
            }
        }

        Console.WriteLine("== SceneExplorer: window open, press Enter to close");
        explorer.Pin<bool>("Show Window")[0] = true;
        Frames(nodes);
        Console.ReadLine();
        explorer.Pin<bool>("Show Window")[0] = false;
        for (int i = 0; i < 3; i++) Frames(nodes);
        foreach (var node in nodes) (node.Node as IDisposable)?.Dispose();
    }

    static void Frames(Host[] nodes)
    {
        foreach (var node in nodes) node.Frame();
        Thread.Sleep(10);
    }

    static T[] Slices<T>(ISpread<T> spread)
    {
        return spread == null ? new T[0] : Enumerable.Range(0, spread.SliceCount).Select(i => spread[i]).ToArray();
    }
}
