/*
 * Plain record pairing a node path and bone id with six transform matrices, output through the
 * mesh node's Bone Bindings pin; it owns no resources, so Dispose only suppresses finalization.
 */
namespace VVVV.Nodes.FBX
{
    using System;
    using VVVV.FBX;
    using VVVV.Utils.VMath;

    public class SkinningBoneBinding : IDisposable
    {
        public string NodePath;
        public int BoneId;
        public Matrix4x4 InversePose;
        public Matrix4x4 BoneTransform;
        public Matrix4x4 BoneTransformLink;
        public Matrix4x4 BoneAssociateModel;
        public Matrix4x4 GeometricTransform;
        public Matrix4x4 Parent;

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
