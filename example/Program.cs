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

static class Program
{
    /// <summary>
    /// Drives the five node hosts by hand: it sets input pins from the arguments, runs frames until
    /// the import and the mesh evaluation settle, prints each node's outputs and then disposes
    /// them. args must hold at least the file name.
    /// </summary>
    static void Main(string[] args)
    {
        var file = new Host(typeof(FBXFileNode));
        var transforms = new Host(typeof(FBXEvaluateTransformsNode));
        var mesh = new Host(typeof(FBXMeshNode));
        var materials = new Host(typeof(FBXMaterialSplitNode));
        var explorer = new Host(typeof(FBXSceneExplorerNode));
        var nodes = new[] { file, transforms, mesh, materials, explorer };
        // Every node but the first takes its Scene input from the file node's Scene output, so the
        // file node must stay at index 0.
        foreach (var node in nodes.Skip(1)) node.Connect(file, "Scene", "Scene");

        file.Pin<string>("Filename")[0] = args[0];
        file.Pin<bool>("Bake AnimStacks")[0] = true;
        if (args.Length > 1) mesh.Pin<string>("Node Path")[0] = args[1];
        var time = transforms.Pin<double>("Time");
        // One Time slice per argument after the node path: "a.fbx Root/Body 0 0.5" gives slices 0
        // and 0.5. With no time arguments one slice remains.
        time.SliceCount = Math.Max(1, args.Length - 2);
        for (int i = 2; i < args.Length; i++) time[i - 2] = double.Parse(args[i], CultureInfo.InvariantCulture);

        // Reload is high for a single frame only, so later frames do not start the import again.
        file.Pin<bool>("Reload")[0] = true;
        file.Frame();
        file.Pin<bool>("Reload")[0] = false;
        var scene = file.Pin<FBXSceneWrapper>("Scene");
        // Runs at least 3 and at most 3000 frames. It goes on while the worker is busy, while a
        // scene exists but the mesh has neither evaluated nor set an error, or while there is no
        // scene and FBX Error is still null.
        for (int i = 0; i < 3000 && (i < 3 || file.Pin<bool>("FBX Thread is Busy")[0] || scene[0] != null && !mesh.Pin<bool>("Evaluated")[0] && mesh.Pin<string>("Error")[0] == "" || scene[0] == null && file.Pin<string>("FBX Error")[0] == null); i++) Frames(nodes);

        Console.WriteLine("== FBXFile: Version {0}, Scene Name \"{1}\", Message \"{2}\", Error \"{3}\", Success \"{4}\"", S<string>(file, "Version")[0], S<string>(file, "Scene Name")[0],
            S<string>(file, "FBX Message")[0], S<string>(file, "FBX Error")[0], S<string>(file, "FBX Success")[0]);
        if (scene[0] == null) return;
        // Each .fbba file starts with three int32 values, read in order as sample size, sample
        // count and fps; the last number printed is the file length.
        foreach (var baked in Directory.GetFiles(scene[0].FbmFolder, "*.fbba"))
        {
            var s = File.OpenRead(baked);
            Console.WriteLine("{0}: sample size {1}, {2} samples at {3} fps, {4} bytes", baked, FBXUtils.ReadInt(s), FBXUtils.ReadInt(s), FBXUtils.ReadInt(s), s.Length);
            s.Close();
        }

        Console.WriteLine("== EvaluateTransforms");
        // The hierarchy has one slice per Time slice, so time[s] lines up with it.
        for (int s = 0; s < transforms.Pin<Skeleton>("Node Transform Hierarchy").SliceCount; s++)
        {
            Console.WriteLine("Time {0}, Absolute Time {1}", time[s], transforms.Pin<double>("Absolute Time")[s]);
            foreach (var j in transforms.Pin<Skeleton>("Node Transform Hierarchy")[s].JointTable.Values)
                Console.WriteLine("  {0} {1} (parent {2}) base {3} combined {4}", j.Id, j.Name, j.Parent?.Id ?? -1, j.BaseTransform, j.CombinedTransform);
        }

        // Layout entries print as semantic, index and byte offset, for example "TEXCOORD1@32".
        Console.WriteLine("== Mesh: Error \"{0}\", Vertex Size {1}, Weight Count {2}, Layout {3}", S<string>(mesh, "Error")[0], S<int>(mesh, "Vertex Size")[0], S<int>(mesh, "Weight Count")[0],
            string.Join(" ", S<VertexComponent>(mesh, "Vertex Layout").Select(c => c.Semantic + c.SemanticIndex + "@" + c.Offset)));
        for (int m = 0; m < mesh.Pin<string>("Mesh Path").SliceCount && mesh.Pin<bool>("Evaluated")[0]; m++)
        {
            Console.WriteLine(string.Join(", ", new[] { "Mesh Path", "Vertex Count", "Mesh Offset", "Vertex Flags", "Has Texture Coordinates", "Bounding Box Min", "Bounding Box Max", "Has Skinning", "Has BlendShapes" }
                .Select(p => p + " " + S<object>(mesh, p)[m])));
            var shape = mesh.Pin<ShapeData>("Shape Metadata")[m];
            Console.WriteLine("  UV Layers [{0}], shapes: {1} of {2} bytes from {3}", string.Join(", ", S(mesh.Pin<ISpread<string>>("UV Layers")[m])), shape.ShapeCount, shape.ShapeSize, shape.FirstShapeOffset);
            foreach (var b in S(mesh.Pin<ISpread<SkinningBoneBinding>>("Bone Bindings")[m])) Console.WriteLine("  bone {0} (joint {1}), link {2}", b.NodePath, b.BoneId, b.BoneTransformLink);
        }
        foreach (var stream in new[] { "Vertices", "Skinning Data", "Shapes" })
        {
            var data = (mesh.Pin<Stream>(stream)[0] as MemoryStream)?.ToArray() ?? new byte[0];
            // At most the first 36 four-byte words are printed. In Skinning Data the even words
            // are int32 binding ids and the odd words float weights, matching the pairs the mesh
            // node writes.
            Console.WriteLine("{0} ({1} bytes): {2}", stream, data.Length, string.Join(" ", Enumerable.Range(0, Math.Min(data.Length / 4, 36))
                .Select(i => stream == "Skinning Data" && i % 2 == 0 ? BitConverter.ToInt32(data, i * 4).ToString() : BitConverter.ToSingle(data, i * 4).ToString("0.###"))));
        }

        Console.WriteLine("== Materials");
        for (int m = 0; m < materials.Pin<string>("Name").SliceCount; m++)
        {
            Console.WriteLine("{0}: {1}, Multilayer {2}", S<string>(materials, "Name")[m], S<string>(materials, "Shading Model")[m], S<bool>(materials, "Multilayer")[m]);
            foreach (var p in S(materials.Pin<ISpread<MaterialProperty>>("Properties")[m])) Console.WriteLine("  {0} = [{1}] {2}", p.Name, string.Join(", ", p.Values), string.Join(", ", p.TexturePaths));
        }

        Console.WriteLine("== SceneExplorer: window open, press Enter to close");
        explorer.Pin<bool>("Show Window")[0] = true;
        // One frame passes the raised Show Window to the explorer, and after Enter three frames
        // pass the lowered flag before the nodes are disposed.
        Frames(nodes);
        Console.ReadLine();
        explorer.Pin<bool>("Show Window")[0] = false;
        for (int i = 0; i < 3; i++) Frames(nodes);
        foreach (var node in nodes) (node.Node as IDisposable)?.Dispose();
    }

    static void Frames(Host[] nodes)
    {
        foreach (var node in nodes) node.Frame();
        // The 10 ms pause gives the worker thread time between frames.
        Thread.Sleep(10);
    }

    static T[] S<T>(Host node, string pin)
    {
        // dynamic lets one helper read any pin by name; each slice is cast to T, so T must match
        // the slice type or be object.
        dynamic spread = node.Pins[pin];
        return Enumerable.Range(0, (int)spread.SliceCount).Select(i => (T)spread[i]).ToArray();
    }

    /// <summary>
    /// A null spread gives an empty array.
    /// </summary>
    static T[] S<T>(ISpread<T> spread) => spread == null ? new T[0] : Enumerable.Range(0, spread.SliceCount).Select(i => spread[i]).ToArray();
}
