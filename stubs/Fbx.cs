// Working replacement for the FBX SDK (namespace fbxsdk), which can't be had here. It reads FBX 7.x
// files, binary and ASCII, into objects and their connections and answers the SDK's member names that
// the project calls. Each unmanaged struct holds one GCHandle to its managed object, so pointer casts
// between them work as in C++. Vectors and matrices are VVVV.Utils.VMath's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using VVVV.Utils.VMath;

namespace fbxsdk
{
    // One record of the file: its name, properties and child records.
    internal class Rec
    {
        public string Name;
        public List<object> P = new List<object>();
        public List<Rec> C = new List<Rec>();
        public Rec this[string name] => this.C.Find(c => c.Name == name);

        public static Rec ReadBinary(BinaryReader r, bool wide)
        {
            long end = wide ? r.ReadInt64() : r.ReadUInt32();
            long count = wide ? r.ReadInt64() : r.ReadUInt32();
            if (wide) r.ReadInt64(); else r.ReadUInt32();
            var rec = new Rec { Name = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte())) };
            if (end == 0) return null;
            for (long i = 0; i < count; i++) rec.P.Add(ReadProperty(r));
            Rec c;
            while (r.BaseStream.Position < end && (c = ReadBinary(r, wide)) != null) rec.C.Add(c);
            r.BaseStream.Position = end;
            return rec;
        }

        private static object ReadProperty(BinaryReader r)
        {
            char t = (char)r.ReadByte();
            switch (t)
            {
                case 'Y': return (long)r.ReadInt16();
                case 'C': return (long)r.ReadByte();
                case 'I': return (long)r.ReadInt32();
                case 'F': return (double)r.ReadSingle();
                case 'D': return r.ReadDouble();
                case 'L': return r.ReadInt64();
                case 'S': return Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                case 'R': return r.ReadBytes(r.ReadInt32());
            }
            int n = r.ReadInt32(), encoding = r.ReadInt32();
            Stream s = new MemoryStream(r.ReadBytes(r.ReadInt32()));
            if (encoding == 1)
            {
                s.Position = 2;
                s = new DeflateStream(s, CompressionMode.Decompress);
            }
            var br = new BinaryReader(s);
            var a = new double[n];
            for (int i = 0; i < n; i++)
                a[i] = t == 'f' ? br.ReadSingle() : t == 'd' ? br.ReadDouble() : t == 'l' ? br.ReadInt64() : t == 'i' ? br.ReadInt32() : br.ReadByte();
            return a;
        }

        // Reads the records of an ASCII file from position i up to a closing brace.
        public static void ReadAscii(string s, ref int i, Rec parent)
        {
            while (true)
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ';'))
                    i = s[i] == ';' ? s.IndexOf('\n', i) is int e && e >= 0 ? e : s.Length : i + 1;
                if (i >= s.Length || s[i] == '}') { i++; return; }
                int k = s.IndexOf(':', i);
                var rec = new Rec { Name = s.Substring(i, k - i).Trim() };
                parent.C.Add(rec);
                i = k + 1;
                bool comma = false;
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '\n' && !comma) break;
                    if (c == ',' || char.IsWhiteSpace(c)) { comma |= c == ','; i++; continue; }
                    comma = false;
                    if (c == '{')
                    {
                        i++;
                        ReadAscii(s, ref i, rec);
                        if (rec.P.Count == 1 && rec.P[0] is string n && n.StartsWith("*"))
                        {
                            rec.P[0] = rec["a"]?.P.Select(Convert.ToDouble).ToArray() ?? new double[0];
                            rec.C.Clear();
                        }
                        break;
                    }
                    int j = i;
                    if (c == '"') { j = s.IndexOf('"', i + 1); rec.P.Add(s.Substring(i + 1, j - i - 1)); i = j + 1; continue; }
                    while (j < s.Length && ",{}\r\n".IndexOf(s[j]) < 0) j++;
                    string w = s.Substring(i, j - i).Trim();
                    i = j;
                    long l;
                    double d;
                    rec.P.Add(long.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l
                        : double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : w);
                }
            }
        }
    }

    // The managed object behind each fbxsdk struct.
    public class FbxObj
    {
        internal string Type, Name = "";
        internal Rec R = new Rec();
        internal FbxObj Scene;
        internal readonly List<KeyValuePair<FbxObj, string>> Src = new List<KeyValuePair<FbxObj, string>>();
        internal readonly List<FbxObj> Dst = new List<FbxObj>();
        private IntPtr Ptr;

        // Scene: the root node and the current stack. Importer: the file's records, version and error.
        internal Rec File;
        internal FbxObj Root, Stack;
        internal int Version;
        internal string Error;

        // Mesh: control points, polygons as control point indices, layer elements by polygon vertex.
        internal List<Vector3D> Cp;
        internal List<int[]> Polys;
        internal int[] Starts;
        internal Dictionary<string, List<double[]>> El;
        internal List<string> UVSets;

        internal unsafe T* P<T>() where T : unmanaged
        {
            if (this.Ptr == IntPtr.Zero)
            {
                this.Ptr = Marshal.AllocHGlobal(IntPtr.Size);
                *(IntPtr*)this.Ptr = GCHandle.ToIntPtr(GCHandle.Alloc(this));
            }
            return (T*)this.Ptr;
        }

        internal static unsafe T* P<T>(FbxObj o) where T : unmanaged => o == null ? null : o.P<T>();

        internal static FbxObj Of(IntPtr h) => (FbxObj)GCHandle.FromIntPtr(h).Target;

        internal static unsafe FbxObj Of<T>(T* p) where T : unmanaged => Of(*(IntPtr*)p);

        internal List<FbxObj> Sources<T>() => this.Src.Select(s => s.Key).Where(o => typeof(T) == typeof(FbxObject) || o.Type == typeof(T).Name).ToList();

        internal IEnumerable<Rec> Props => this.R["Properties70"]?.C ?? Enumerable.Empty<Rec>();

        internal double[] Prop(string name, double def)
        {
            var p = this.Props.FirstOrDefault(r => (string)r.P[0] == name);
            return p != null ? p.P.Skip(4).Select(Convert.ToDouble).ToArray() : new[] { def, def, def };
        }

        internal double[] Array(string name) => (double[])this.R[name]?.P[0];

        internal static string Clean(object name)
        {
            var s = (string)name;
            int z = s.IndexOf('\0');
            return z >= 0 ? s.Substring(0, z) : s.Substring(s.IndexOf("::") + 1 is int c && c > 0 ? c + 1 : 0);
        }

        private static readonly string[] Types = { "Model:FbxNode", "Mesh:FbxMesh", "Shape:FbxShape", "Material:FbxSurfaceMaterial", "Texture:FbxFileTexture",
            "Skin:FbxSkin", "Cluster:FbxCluster", "BlendShape:FbxBlendShape", "BlendShapeChannel:FbxBlendShapeChannel", "AnimationStack:FbxAnimStack",
            "AnimationLayer:FbxAnimLayer", "AnimationCurveNode:FbxAnimCurveNode", "AnimationCurve:FbxAnimCurve" };

        internal static FbxObj FromRecord(Rec r, FbxObj scene)
        {
            string sub = r.P.Count > 2 ? r.P[2] as string : null;
            string type = Types.FirstOrDefault(t => t.StartsWith(r.Name + ":")) ?? Types.FirstOrDefault(t => t.StartsWith(sub + ":")) ?? ":Fbx" + r.Name;
            var o = new FbxObj { Type = type.Split(':')[1], Name = Clean(r.P[1]), R = r, Scene = scene };
            if (o.Type == "FbxMesh") o.ReadMesh();
            return o;
        }

        private void ReadMesh()
        {
            var v = this.Array("Vertices");
            this.Cp = Enumerable.Range(0, v.Length / 3).Select(i => new Vector3D(v[3 * i], v[3 * i + 1], v[3 * i + 2])).ToList();
            this.Polys = new List<int[]>();
            var poly = new List<int>();
            foreach (int i in this.Array("PolygonVertexIndex"))
            {
                poly.Add(i < 0 ? ~i : i);
                if (i < 0) { this.Polys.Add(poly.ToArray()); poly.Clear(); }
            }
            this.El = new Dictionary<string, List<double[]>>();
            this.UVSets = new List<string>();
            foreach (var e in this.R.C.Where(c => c.Name.StartsWith("LayerElement") && c.Name != "LayerElement"))
            {
                string kind = e.Name.Substring(12), data = kind == "Material" ? "Materials" : kind + "s";
                int size = kind == "UV" ? 2 : kind == "Material" ? 1 : 3;
                if (kind == "UV")
                {
                    data = "UV";
                    kind = e["Name"] != null ? (string)e["Name"].P[0] : "";
                    this.UVSets.Add(kind);
                }
                if (e[data] == null) continue;
                var values = (double[])e[data].P[0];
                var index = e[data + "Index"] != null ? (double[])e[data + "Index"].P[0] : null;
                string map = (string)e["MappingInformationType"].P[0];
                var list = this.El[kind] = new List<double[]>();
                int pv = 0;
                for (int p = 0; p < this.Polys.Count; p++)
                    foreach (int cp in this.Polys[p])
                    {
                        int j = map == "ByPolygonVertex" ? pv : map == "ByPolygon" ? p : map == "AllSame" ? 0 : cp;
                        if (index != null) j = (int)index[j];
                        list.Add(values.Skip(j * size).Take(size).ToArray());
                        pv++;
                    }
            }
        }

        // A property's value at time t: the current stack's curves where they animate it, else the file's value.
        internal double[] Animated(string name, double def, long t)
        {
            var v = this.Prop(name, def);
            foreach (var s in this.Src.Where(s => s.Value == name && s.Key.Type == "FbxAnimCurveNode" && s.Key.Dst.Any(l => l.Dst.Contains(this.Scene.Stack))))
                for (int k = 0; k < 3; k++)
                {
                    var curve = s.Key.Src.FirstOrDefault(c => c.Value == "d|" + "XYZ"[k]).Key;
                    if (curve == null) continue;
                    var times = curve.Array("KeyTime");
                    var values = curve.Array("KeyValueFloat");
                    int i = 0;
                    while (i < times.Length - 1 && times[i + 1] <= t) i++;
                    double f = i < times.Length - 1 ? Math.Max(0, Math.Min(1, (t - times[i]) / (times[i + 1] - times[i]))) : 0;
                    v[k] = values[i] + f * (values[Math.Min(i + 1, values.Length - 1)] - values[i]);
                }
            return v;
        }

        internal static Matrix4x4 Rotation(double[] deg)
        {
            var m = VMath.IdentityMatrix;
            for (int a = 0; a < 3; a++)
            {
                double r = deg[a] * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
                var x = VMath.IdentityMatrix;
                int i = (a + 1) % 3, j = (a + 2) % 3;
                x[i, i] = c; x[i, j] = s; x[j, i] = -s; x[j, j] = c;
                m = m * x;
            }
            return m;
        }

        internal static Matrix4x4 ScaleTranslation(double[] s, double[] t)
        {
            return new Matrix4x4(s[0], 0, 0, 0, 0, s[1], 0, 0, 0, 0, s[2], 0, t[0], t[1], t[2], 1);
        }

        internal Matrix4x4 Local(long t)
        {
            if (this == this.Scene.Root) return VMath.IdentityMatrix;
            var one = new[] { 1.0, 1, 1 };
            var zero = new[] { 0.0, 0, 0 };
            return ScaleTranslation(this.Animated("Lcl Scaling", 1, t), zero) * VMath.Inverse(Rotation(this.Prop("PostRotation", 0)))
                * Rotation(this.Animated("Lcl Rotation", 0, t)) * Rotation(this.Prop("PreRotation", 0)) * ScaleTranslation(one, this.Animated("Lcl Translation", 0, t));
        }

        internal Matrix4x4 Global(long t)
        {
            var parent = this.Dst.FirstOrDefault(d => d.Type == "FbxNode");
            return parent == null ? this.Local(t) : this.Local(t) * parent.Global(t);
        }
    }

    public struct FbxTime
    {
        internal long T;
        public double GetSecondDouble() => this.T / 46186158000.0;
        public void SetSecondDouble(double seconds) { this.T = (long)Math.Round(seconds * 46186158000.0); }
    }

    public struct FbxTimeSpan
    {
        internal FbxTime Start, Stop;
        public FbxTime GetStart() => this.Start;
        public FbxTime GetStop() => this.Stop;
    }

    public class FbxStatus
    {
        internal string Error;
        public string GetErrorString() => this.Error;
    }

    // A layer element, mapped by polygon vertex with direct reference.
    public class FbxLayerElement
    {
        internal List<double[]> Data;
        public List<double[]> GetDirectArray() => this.Data;
    }

    public unsafe struct FbxManager
    {
        private IntPtr h;
        public static FbxManager* Create() => new FbxObj { Type = "FbxManager" }.P<FbxManager>();
        /// <summary>
        /// The settings are dropped here. In the SDK, SetIOSettings keeps them on the manager, so
        /// importers and exporters read their options from it.
        /// </summary>
        public void SetIOSettings(FbxIOSettings* settings) { }
    }

    public unsafe struct FbxIOSettings
    {
        private IntPtr h;
        public static FbxIOSettings* Create(FbxManager* manager, string name) => new FbxObj { Type = "FbxIOSettings", Name = name }.P<FbxIOSettings>();
    }

    public unsafe struct FbxImporter
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);

        public static FbxImporter* Create(FbxManager* manager, string name) => new FbxObj { Type = "FbxImporter", Name = name }.P<FbxImporter>();

        // Reads the file's records; false with an error text when it is no FBX file.
        public bool Initialize(string fileName, int fileFormat, FbxIOSettings* settings)
        {
            // Both fileFormat and settings are ignored here: binary or ASCII is chosen from the
            // first bytes alone. The SDK uses fileFormat to pick a reader, with -1 meaning detect
            // it, and applies the settings' import options.
            var o = this.O;
            o.Error = null;
            try
            {
                var bytes = System.IO.File.ReadAllBytes(fileName);
                o.File = new Rec();
                if (Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 18)) == "Kaydara FBX Binary")
                {
                    var r = new BinaryReader(new MemoryStream(bytes)) { BaseStream = { Position = 23 } };
                    o.Version = r.ReadInt32();
                    Rec c;
                    while ((c = Rec.ReadBinary(r, o.Version >= 7500)) != null) o.File.C.Add(c);
                }
                else
                {
                    int i = 0;
                    Rec.ReadAscii(Encoding.UTF8.GetString(bytes), ref i, o.File);
                    o.Version = Convert.ToInt32(o.File["FBXHeaderExtension"]["FBXVersion"].P[0]);
                }
                if (o.File["Objects"] == null) throw new InvalidDataException("no Objects section");
            }
            catch (Exception e)
            {
                o.Error = "File is corrupted or not an FBX file: " + fileName + " (" + e.Message + ")";
            }
            return o.Error == null;
        }

        public FbxStatus GetStatus() => new FbxStatus { Error = this.O.Error };

        public void GetFileVersion(out int major, out int minor, out int revision)
        {
            int v = this.O.Version;
            major = v / 1000;
            minor = v / 100 % 10;
            revision = v % 100;
        }

        // Builds the scene's objects from the file's records and joins them by its connections.
        public bool Import(FbxScene* scene)
        {
            var file = this.O.File;
            var s = FbxObj.Of(scene);
            s.Name = file["Documents"]?["Document"] != null ? FbxObj.Clean(file["Documents"]["Document"].P[1]) : "";
            s.Root = new FbxObj { Type = "FbxNode", Name = "RootNode", Scene = s };
            var byId = new Dictionary<long, FbxObj> { { 0, s.Root } };
            s.Src.Add(new KeyValuePair<FbxObj, string>(s.Root, null));
            foreach (var r in file["Objects"].C)
            {
                var o = FbxObj.FromRecord(r, s);
                byId[Convert.ToInt64(r.P[0])] = o;
                s.Src.Add(new KeyValuePair<FbxObj, string>(o, null));
            }
            foreach (var c in file["Connections"]?.C ?? new List<Rec>())
            {
                FbxObj src, dst;
                if (!byId.TryGetValue(Convert.ToInt64(c.P[1]), out src) || !byId.TryGetValue(Convert.ToInt64(c.P[2]), out dst)) continue;
                dst.Src.Add(new KeyValuePair<FbxObj, string>(src, c.P.Count > 3 ? (string)c.P[3] : null));
                src.Dst.Add(dst);
            }
            s.Stack = s.Sources<FbxAnimStack>().FirstOrDefault();
            // This returns true in every case, and it throws if Initialize failed and left File
            // unset. The SDK's Import returns false when the import fails, and the reason is then
            // in the importer's status.
            return true;
        }
    }

    public unsafe struct FbxObject
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);
        public string GetName() => this.O.Name;
        public string GetTypeName() => this.O.Type;
        public int GetSrcObjectCount() => this.O.Src.Count;
        public FbxObject* GetSrcObject(int index) => this.O.Src[index].Key.P<FbxObject>();
    }

    public unsafe struct FbxScene
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);
        public static FbxScene* Create(FbxManager* manager, string name) => new FbxObj { Type = "FbxScene", Name = name }.P<FbxScene>();
        public string GetName() => this.O.Name;
        public FbxNode* GetRootNode() => FbxObj.P<FbxNode>(this.O.Root);
        public int GetSrcObjectCount<T>() => this.O.Sources<T>().Count;
        public T* GetSrcObject<T>(int index) where T : unmanaged => this.O.Sources<T>()[index].P<T>();
        public void SetCurrentAnimationStack(FbxAnimStack* stack) { this.O.Stack = FbxObj.Of(stack); }
    }

    public unsafe struct FbxAnimStack
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);
        public string GetName() => this.O.Name;

        public FbxTimeSpan GetLocalTimeSpan()
        {
            return new FbxTimeSpan { Start = { T = (long)this.O.Prop("LocalStart", 0)[0] }, Stop = { T = (long)this.O.Prop("LocalStop", 0)[0] } };
        }
    }

    public unsafe struct FbxNodeAttribute
    {
        public enum EType { eUnknown, eNull, eSkeleton, eMesh }

        private IntPtr h;

        public EType GetAttributeType()
        {
            var o = FbxObj.Of(this.h);
            string sub = o.R.P.Count > 2 ? o.R.P[2] as string : null;
            return o.Type == "FbxMesh" ? EType.eMesh : sub == "LimbNode" ? EType.eSkeleton : sub == "Null" ? EType.eNull : EType.eUnknown;
        }
    }

    public unsafe struct FbxNode
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);
        public string GetName() => this.O.Name;
        public FbxNode* GetParent() => FbxObj.P<FbxNode>(this.O.Dst.FirstOrDefault(d => d.Type == "FbxNode"));
        public int GetChildCount() => this.O.Sources<FbxNode>().Count;
        public FbxNode* GetChild(int index) => this.O.Sources<FbxNode>()[index].P<FbxNode>();
        public FbxMesh* GetMesh() => FbxObj.P<FbxMesh>(this.O.Sources<FbxMesh>().FirstOrDefault());
        public FbxNodeAttribute* GetNodeAttribute() => FbxObj.P<FbxNodeAttribute>(this.O.Src.Select(s => s.Key).FirstOrDefault(o => o.Type == "FbxMesh" || o.Type == "FbxNodeAttribute"));
        public int GetMaterialCount() => this.O.Sources<FbxSurfaceMaterial>().Count;
        public FbxSurfaceMaterial* GetMaterial(int index) => this.O.Sources<FbxSurfaceMaterial>()[index].P<FbxSurfaceMaterial>();
        /// <summary>
        /// This stub builds the matrix only from Lcl Scaling, PostRotation, Lcl Rotation,
        /// PreRotation and Lcl Translation, with one fixed rotation order. The SDK also applies the
        /// node's RotationOrder and the rotation and scaling pivots and offsets, so results differ
        /// for nodes that set those properties.
        /// </summary>
        public Matrix4x4 EvaluateLocalTransform(FbxTime time = default(FbxTime)) => this.O.Local(time.T);
        public Matrix4x4 EvaluateGlobalTransform(FbxTime time = default(FbxTime)) => this.O.Global(time.T);

        // The geometric transform: GeometricScaling, GeometricRotation, then GeometricTranslation.
        public Matrix4x4 GetGeometricTransform()
        {
            var o = this.O;
            return FbxObj.ScaleTranslation(o.Prop("GeometricScaling", 1), new double[3]) * FbxObj.Rotation(o.Prop("GeometricRotation", 0))
                * FbxObj.ScaleTranslation(new[] { 1.0, 1, 1 }, o.Prop("GeometricTranslation", 0));
        }
    }

    public unsafe struct FbxMesh
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);
        public int GetSrcObjectCount<T>() => this.O.Sources<T>().Count;
        public T* GetSrcObject<T>(int index) where T : unmanaged => this.O.Sources<T>()[index].P<T>();
        public int GetControlPointsCount() => this.O.Cp.Count;
        public Vector3D GetControlPointAt(int index) => this.O.Cp[index];
        public int GetPolygonCount() => this.O.Polys.Count;
        public int GetPolygonSize(int polygon) => this.O.Polys[polygon].Length;
        public int GetPolygonVertex(int polygon, int position) => this.O.Polys[polygon][position];
        private int GetPolygonVertexIndex(int polygon)
        {
            var o = this.O;
            if (o.Starts == null)
            {
                o.Starts = new int[o.Polys.Count];
                for (int p = 1; p < o.Polys.Count; p++) o.Starts[p] = o.Starts[p - 1] + o.Polys[p - 1].Length;
            }
            return o.Starts[polygon];
        }
        public void GetUVSetNames(List<string> names) { names.AddRange(this.O.UVSets); }
        /// <summary>
        /// The index is ignored in these three getters, so they always give the mesh's single
        /// Tangent, Binormal or Material element. The SDK returns the element at that index, or
        /// null when the mesh has fewer.
        /// </summary>
        public FbxLayerElement GetElementTangent(int index = 0) => this.Element("Tangent");
        public FbxLayerElement GetElementBinormal(int index = 0) => this.Element("Binormal");
        public FbxLayerElement GetElementMaterial(int index = 0) => this.Element("Material");

        private FbxLayerElement Element(string name)
        {
            List<double[]> data;
            return this.O.El.TryGetValue(name, out data) ? new FbxLayerElement { Data = data } : null;
        }

        public bool GetPolygonVertexNormal(int polygon, int position, out Vector3D normal)
        {
            var n = this.Element("Normal");
            var v = n != null ? n.Data[this.GetPolygonVertexIndex(polygon) + position] : new double[3];
            normal = new Vector3D(v[0], v[1], v[2]);
            return n != null;
        }

        public bool GetPolygonVertexUV(int polygon, int position, string uvSetName, out Vector2D uv, out bool unmapped)
        {
            var e = this.Element(uvSetName);
            var v = e != null ? e.Data[this.GetPolygonVertexIndex(polygon) + position] : new double[2];
            uv = new Vector2D(v[0], v[1]);
            unmapped = e == null;
            return e != null;
        }

        // Gives each polygon vertex its polygon's normal (Newell's method), the reverse with CW winding.
        public bool GenerateNormals(bool overwrite = false, bool byCtrlPoint = false, bool cw = false)
        {
            // byCtrlPoint is ignored, so normals are always stored one per polygon vertex. In the
            // SDK, true makes one normal per control point.
            var o = this.O;
            if (o.El.ContainsKey("Normal") && !overwrite) return false;
            var list = o.El["Normal"] = new List<double[]>();
            foreach (var p in o.Polys)
            {
                var n = new double[3];
                for (int i = 0; i < p.Length; i++)
                {
                    Vector3D a = o.Cp[p[i]], b = o.Cp[p[(i + 1) % p.Length]];
                    n[0] += (a.y - b.y) * (a.z + b.z);
                    n[1] += (a.z - b.z) * (a.x + b.x);
                    n[2] += (a.x - b.x) * (a.y + b.y);
                }
                foreach (int cp in p) list.Add(Unit(n.Select(x => cw ? -x : x).ToArray()));
            }
            return true;
        }

        private static double[] Unit(double[] v)
        {
            double l = Math.Sqrt(v.Sum(x => x * x));
            return v.Select(x => l != 0 ? x / l : 0).ToArray();
        }

        // Tangents and binormals for each polygon from its first three corners' positions and UVs.
        public bool GenerateTangentsData(int uvSetLayerIndex, bool overwrite = false)
        {
            var o = this.O;
            if (uvSetLayerIndex >= o.UVSets.Count || (o.El.ContainsKey("Tangent") && !overwrite)) return false;
            var uv = o.El[o.UVSets[uvSetLayerIndex]];
            var tangents = o.El["Tangent"] = new List<double[]>();
            var binormals = o.El["Binormal"] = new List<double[]>();
            int pv = 0;
            foreach (var p in o.Polys)
            {
                Vector3D a = o.Cp[p[0]], b = o.Cp[p[1]], c = o.Cp[p[2]];
                double[] ta = uv[pv], tb = uv[pv + 1], tc = uv[pv + 2];
                double[] e1 = { b.x - a.x, b.y - a.y, b.z - a.z }, e2 = { c.x - a.x, c.y - a.y, c.z - a.z };
                double u1 = tb[0] - ta[0], v1 = tb[1] - ta[1], u2 = tc[0] - ta[0], v2 = tc[1] - ta[1];
                double r = u1 * v2 - u2 * v1;
                r = r != 0 ? 1 / r : 0;
                var t = Unit(Enumerable.Range(0, 3).Select(i => (e1[i] * v2 - e2[i] * v1) * r).ToArray());
                var bn = Unit(Enumerable.Range(0, 3).Select(i => (e2[i] * u1 - e1[i] * u2) * r).ToArray());
                for (int i = 0; i < p.Length; i++, pv++) { tangents.Add(t); binormals.Add(bn); }
            }
            return true;
        }
    }

    public unsafe struct FbxSkin
    {
        private IntPtr h;
        public int GetClusterCount() => FbxObj.Of(this.h).Sources<FbxCluster>().Count;
        public FbxCluster* GetCluster(int index) => FbxObj.Of(this.h).Sources<FbxCluster>()[index].P<FbxCluster>();
    }

    public unsafe struct FbxCluster
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);
        public FbxNode* GetLink() => FbxObj.P<FbxNode>(this.O.Sources<FbxNode>().FirstOrDefault());
        public double[] GetControlPointIndices() => this.O.Array("Indexes") ?? new double[0];
        public double[] GetControlPointWeights() => this.O.Array("Weights") ?? new double[0];
        public Matrix4x4 GetTransformMatrix() => this.Matrix("Transform");
        public Matrix4x4 GetTransformLinkMatrix() => this.Matrix("TransformLink");
        public Matrix4x4 GetTransformAssociateModelMatrix() => this.Matrix("TransformAssociateModel");
        private Matrix4x4 Matrix(string name) { var m = this.O.Array(name); return m != null ? new Matrix4x4(m) : VMath.IdentityMatrix; }
    }

    public unsafe struct FbxBlendShape
    {
        private IntPtr h;
        public int GetBlendShapeChannelCount() => FbxObj.Of(this.h).Sources<FbxBlendShapeChannel>().Count;
        public FbxBlendShapeChannel* GetBlendShapeChannel(int index) => FbxObj.Of(this.h).Sources<FbxBlendShapeChannel>()[index].P<FbxBlendShapeChannel>();
    }

    public unsafe struct FbxBlendShapeChannel
    {
        private IntPtr h;
        public int GetTargetShapeCount() => FbxObj.Of(this.h).Sources<FbxShape>().Count;
        public FbxShape* GetTargetShape(int index) => FbxObj.Of(this.h).Sources<FbxShape>()[index].P<FbxShape>();
    }

    public unsafe struct FbxShape
    {
        private IntPtr h;

        // The shape's position of a control point of its mesh: the mesh's, moved by the shape's offset.
        public Vector3D GetControlPointAt(int index)
        {
            var o = FbxObj.Of(this.h);
            var mesh = o.Dst[0].Dst[0].Dst[0];
            var p = mesh.Cp[index];
            int k = System.Array.IndexOf(o.Array("Indexes"), (double)index);
            var v = o.Array("Vertices");
            return k < 0 ? p : new Vector3D(p.x + v[3 * k], p.y + v[3 * k + 1], p.z + v[3 * k + 2]);
        }
    }

    public unsafe struct FbxSurfaceMaterial
    {
        private IntPtr h;
        private FbxObj O => FbxObj.Of(this.h);
        public string GetName() => this.O.Name;
        public string ShadingModel => this.O.R["ShadingModel"] != null ? (string)this.O.R["ShadingModel"].P[0] : "";
        public bool MultiLayer => this.O.R["MultiLayer"] != null && Convert.ToInt64(this.O.R["MultiLayer"].P[0]) != 0;
        public FbxProperty GetFirstProperty() => new FbxProperty { Owner = this.O, Index = 0 };
        public FbxProperty GetNextProperty(FbxProperty property) => new FbxProperty { Owner = this.O, Index = property.Index + 1 };
    }

    public class FbxProperty
    {
        internal FbxObj Owner;
        internal int Index;
        private Rec R => this.Owner.Props.ElementAtOrDefault(this.Index);
        public bool IsValid() => this.R != null;
        public string GetName() => (string)this.R.P[0];

        // The property's numbers, as double[].
        public T Get<T>() => (T)(object)this.R.P.Skip(4).Where(v => !(v is string)).Select(Convert.ToDouble).ToArray();

        private List<FbxObj> Sources<T>()
        {
            return this.Owner.Src.Where(s => s.Value == this.GetName() && s.Key.Type == typeof(T).Name).Select(s => s.Key).ToList();
        }

        public int GetSrcObjectCount<T>() => this.Sources<T>().Count;
        public unsafe T* GetSrcObject<T>(int index) where T : unmanaged => this.Sources<T>()[index].P<T>();
    }

    public unsafe struct FbxFileTexture
    {
        private IntPtr h;

        public string GetFileName()
        {
            var r = FbxObj.Of(this.h).R;
            return (string)(r["FileName"] ?? r["RelativeFilename"]).P[0];
        }
    }

    // Polygon clean-up and triangulation of a scene's meshes, their layer elements kept by polygon vertex.
    public unsafe class FbxGeometryConverter
    {
        public FbxGeometryConverter(FbxManager* manager) { }

        // Drops polygons with fewer than three distinct control points; gives how many were dropped.
        public int RemoveBadPolygonsFromMeshes(FbxScene* scene)
        {
            return this.Rebuild(scene, p => p.Distinct().Count() < 3 ? new int[0][] : new[] { Enumerable.Range(0, p.Length).ToArray() });
        }

        // Splits each polygon into a fan of triangles; the legacy method is the same here.
        public bool Triangulate(FbxScene* scene, bool replace, bool legacy = false)
        {
            // Both replace and legacy are ignored: every mesh is changed in place and true is
            // returned. In the SDK, replace set to false leaves the original meshes untouched and
            // adds the triangulated ones, and false is returned when triangulation fails.
            this.Rebuild(scene, p => Enumerable.Range(1, Math.Max(0, p.Length - 2)).Select(i => new[] { 0, i, i + 1 }).ToArray());
            return true;
        }

        // Replaces each polygon by the polygons that split gives, as lists of its corners.
        private int Rebuild(FbxScene* scene, Func<int[], int[][]> split)
        {
            int dropped = 0;
            foreach (var m in FbxObj.Of(scene).Sources<FbxMesh>())
            {
                var polys = new List<int[]>();
                var el = m.El.ToDictionary(e => e.Key, e => new List<double[]>());
                int pv = 0;
                foreach (var p in m.Polys)
                {
                    var parts = split(p);
                    if (parts.Length == 0) dropped++;
                    foreach (var corners in parts)
                    {
                        polys.Add(corners.Select(c => p[c]).ToArray());
                        foreach (var e in el) e.Value.AddRange(corners.Select(c => m.El[e.Key][pv + c]));
                    }
                    pv += p.Length;
                }
                m.Polys = polys;
                m.Starts = null;
                m.El = el;
            }
            return dropped;
        }
    }
}
