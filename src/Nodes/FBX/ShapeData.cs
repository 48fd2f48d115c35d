/*
 * Plain record of three integers (first shape offset, shape size and shape count) that the mesh
 * node outputs as Shape Metadata; it owns nothing to release.
 */
namespace VVVV.Nodes.FBX
{
    using System;

    public class ShapeData : IDisposable
    {
        public int FirstShapeOffset;
        public int ShapeSize;
        public int ShapeCount;

        public ShapeData(int firstshapeoffset, int shapesize, int shapecount)
        {
            this.FirstShapeOffset = firstshapeoffset;
            this.ShapeSize = shapesize;
            this.ShapeCount = shapecount;
        }

        /// <summary>
        /// Leaves all three fields at zero.
        /// </summary>
        public ShapeData()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
