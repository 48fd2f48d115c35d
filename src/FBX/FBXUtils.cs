using System;
using System.IO;

using VVVV.Utils.VMath;

namespace VVVV.FBX
{
    /// <summary>
    /// Reads the baked .fbba animation files: a header of int32 values, then per joint a block of
    /// samples, each a Matrix4x4 as 16 float32.
    /// </summary>
    public static class FBXUtils
    {
        public static int ReadInt(Stream stream)
        {
            var b = new byte[4];
            stream.Read(b, 0, 4);
            return BitConverter.ToInt32(b, 0);
        }

        /// <summary>
        /// Blends the samples index and index + 1 of the joint block at offset by fraction. The
        /// index wraps into 0..last-1, so both samples lie inside the block.
        /// </summary>
        public static Matrix4x4 ReadSampleLinear(Stream stream, int index, double fraction, int offset, int sampleSize, int last)
        {
            index = ((index % last) + last) % last;
            var a = ReadSample(stream, offset + index * sampleSize);
            var b = ReadSample(stream, offset + (index + 1) * sampleSize);
            var m = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    m[i, j] = a[i, j] + (b[i, j] - a[i, j]) * fraction;
            return m;
        }

        private static Matrix4x4 ReadSample(Stream stream, long position)
        {
            var b = new byte[64];
            stream.Position = position;
            stream.Read(b, 0, 64);
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++) m[i / 4, i % 4] = BitConverter.ToSingle(b, i * 4);
            return m;
        }
    }
}
