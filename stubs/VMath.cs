// Working replacement for vvvv's VVVV.Utils.VMath and VVVV.SkeletonInterfaces, which can't be had
// here: only the members the project calls. Matrices use row vectors, translation in row 4.
using System;
using System.Collections.Generic;
using VVVV.Utils.VMath;

namespace VVVV.Utils.VMath
{
    public struct Vector2D
    {
        public double x, y;
        public Vector2D(double x, double y) { this.x = x; this.y = y; }
    }

    public struct Vector3D
    {
        public double x, y, z;
        public Vector3D(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() { return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", this.x, this.y, this.z); }
    }

    public unsafe struct Matrix4x4
    {
        public double M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public Matrix4x4(params double[] values) : this()
        {
            for (int i = 0; i < 16; i++) this[i / 4, i % 4] = values[i];
        }

        public double this[int row, int col]
        {
            get { fixed (double* p = &this.M11) return p[row * 4 + col]; }
            set { fixed (double* p = &this.M11) p[row * 4 + col] = value; }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i, j] += a[i, k] * b[k, j];
            return r;
        }

        public override string ToString()
        {
            var s = "";
            for (int i = 0; i < 16; i++) s += (i % 4 == 0 ? (i > 0 ? "] [" : "[") : " ") + this[i / 4, i % 4].ToString("0.###");
            return s + "]";
        }
    }

    public static class VMath
    {
        public static Matrix4x4 IdentityMatrix
        {
            get { return new Matrix4x4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1); }
        }

        // Gauss-Jordan elimination with partial pivoting.
        public static Matrix4x4 Inverse(Matrix4x4 m)
        {
            var r = IdentityMatrix;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++) if (Math.Abs(m[i, c]) > Math.Abs(m[p, c])) p = i;
                for (int j = 0; j < 4; j++)
                {
                    double t = m[c, j]; m[c, j] = m[p, j]; m[p, j] = t;
                    t = r[c, j]; r[c, j] = r[p, j]; r[p, j] = t;
                }
                double d = m[c, c];
                for (int j = 0; j < 4; j++) { m[c, j] /= d; r[c, j] /= d; }
                for (int i = 0; i < 4; i++)
                {
                    if (i == c) continue;
                    double f = m[i, c];
                    for (int j = 0; j < 4; j++) { m[i, j] -= f * m[c, j]; r[i, j] -= f * r[c, j]; }
                }
            }
            return r;
        }
    }

    public static class Matrix4x4Utils
    {
        // Scale from the rows' lengths, rotation as XYZ euler angles in radians, translation from row 4.
        public static void Decompose(Matrix4x4 m, out Vector3D scale, out Vector3D rotation, out Vector3D translation)
        {
            var s = new double[3];
            for (int i = 0; i < 3; i++) s[i] = Math.Sqrt(m[i, 0] * m[i, 0] + m[i, 1] * m[i, 1] + m[i, 2] * m[i, 2]);
            scale = new Vector3D(s[0], s[1], s[2]);
            translation = new Vector3D(m[3, 0], m[3, 1], m[3, 2]);
            rotation = new Vector3D(Math.Atan2(m[1, 2] / s[1], m[2, 2] / s[2]), Math.Asin(Math.Max(-1, Math.Min(1, -m[0, 2] / s[0]))), Math.Atan2(m[0, 1] / s[0], m[0, 0] / s[0]));
        }
    }
}

namespace VVVV.SkeletonInterfaces
{
    public interface IJoint
    {
        string Name { get; set; }
        int Id { get; set; }
        List<Vector2D> Constraints { get; set; }
        List<IJoint> Children { get; }
        Matrix4x4 BaseTransform { get; set; }
        Matrix4x4 AnimationTransform { get; set; }
        IJoint Parent { get; set; }
        Matrix4x4 CombinedTransform { get; }
        Vector3D Rotation { get; }
        Vector3D Translation { get; }
        Vector3D Scale { get; }
        void CalculateCombinedTransforms();
        void AddChild(IJoint joint);
        void ClearAll();
        IJoint DeepCopy();
    }

    // A joint hierarchy; JointTable lists its joints by name, depth-first from Root.
    public class Skeleton
    {
        public IJoint Root;
        public Dictionary<string, IJoint> JointTable = new Dictionary<string, IJoint>();

        public void BuildJointTable()
        {
            this.JointTable.Clear();
            this.Add(this.Root);
        }

        private void Add(IJoint joint)
        {
            this.JointTable[joint.Name] = joint;
            foreach (var c in joint.Children) this.Add(c);
        }

        public object DeepCopy()
        {
            var s = new Skeleton { Root = this.Root.DeepCopy() };
            s.BuildJointTable();
            return s;
        }
    }
}
