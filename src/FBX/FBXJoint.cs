/*
 * Models one joint of a skeleton hierarchy whose world matrix is computed lazily. Setting the base
 * transform, the animation transform or the parent marks the joint stale, and Invalidate marks its
 * whole subtree stale too. Reading CombinedTransform, Rotation, Translation or Scale recomputes
 * through UpdateValues. That call pulls the parent's combined matrix, so a stale chain is rebuilt
 * from the root downward on demand. DeepCopy clones the subtree as new joint objects.
 */
using System.Collections.Generic;
using VVVV.SkeletonInterfaces;
using VVVV.Utils.VMath;

using fbxsdk;

namespace VVVV.FBX
{
    public class FBXJoint : IJoint
    {
        #region Fields

        /// <summary>
        /// Raw pointer into the FBX scene graph; nothing in this class reads or writes it.
        /// </summary>
        public unsafe FbxNode* AttachedNode;

        private string FName;
        private int FId;

        private IJoint FParent;
        private List<IJoint> FChildren;

        private List<Vector2D> FConstraints;

        private bool Invalid;

        private Matrix4x4 FBaseTransform;
        private Matrix4x4 FAnimationTransform;
        private Matrix4x4 FCombinedTransform;

        private Vector3D FTranslation;
        private Vector3D FRotation;
        private Vector3D FScale;

        #endregion

        #region constructor/destructor
        public FBXJoint(int id, string name)
        {
            FId = id;
            FName = name;
            FChildren = new List<IJoint>();
            FBaseTransform = VMath.IdentityMatrix;
            FAnimationTransform = VMath.IdentityMatrix;

            // Three (-1, 1) ranges, one per axis; DeepCopy relies on exactly three entries
            // existing here.
            FConstraints = new List<Vector2D>();
            FConstraints.Add(new Vector2D(-1, 1));
            FConstraints.Add(new Vector2D(-1, 1));
            FConstraints.Add(new Vector2D(-1, 1));

            // Invalid starts false, so this flips it to true and the first read computes the
            // combined transform.
            Invalidate();
        }
        #endregion

        #region IBone Members

        public virtual string Name
        {
            get {return FName;}
            set { FName = value;}
        }
        public virtual int Id
        {
            get { return FId; }
            set { FId = value; }
        }
        public virtual List<Vector2D> Constraints
        {
            get { return FConstraints; }
            set
            {
                FConstraints = value;
            }
        }
        public virtual List<IJoint> Children
        {
            get { return FChildren; }
        }


        public virtual Matrix4x4 BaseTransform
        {
            get
            {
                return FBaseTransform;
            }
            set
            {
                FBaseTransform = value;
                Invalidate();
            }
        }
        public virtual Matrix4x4 AnimationTransform
        {
            get
            {
                return FAnimationTransform;
            }
            set
            {
                FAnimationTransform = value;
                Invalidate();
            }
        }

        public virtual IJoint Parent
        {
            get
            {
                return FParent;
            }
            set
            {
                FParent = value;
                Invalidate();
            }
        }

        public virtual Matrix4x4 CombinedTransform
        {
            get
            {
                UpdateValues();
                return FCombinedTransform;
            }
        }

        public virtual Vector3D Rotation
        {
            get { UpdateValues(); return FRotation; }
        }
        public virtual Vector3D Translation
        {
            get { UpdateValues(); return FTranslation; }
        }
        public virtual Vector3D Scale
        {
            get { UpdateValues(); return FScale; }
        }

        public virtual void CalculateCombinedTransforms()
        {
            UpdateValues();
        }
        public virtual void AddChild(IJoint joint)
        {
            // Assigning Parent invalidates the child, so its combined matrix includes this joint
            // on the next read.
            joint.Parent = this;
            Children.Add(joint);
        }
        public virtual void ClearAll()
        {
            Children.Clear();
        }
        public virtual IJoint DeepCopy()
        {
            var n = new FBXJoint(Id, Name);
            n.BaseTransform = this.BaseTransform;
            n.AnimationTransform = this.AnimationTransform;

            // Children are copied recursively and attached through AddChild, so the copy's parent
            // links point into the new tree rather than the original.
            foreach (var c in Children)
            {
                n.AddChild(c.DeepCopy());
            }

            for (int i = 0; i < 3; i++)
            {
                n.Constraints[i] = Constraints[i];
            }

            return n;
        }

        public bool IsInvalid()
        {
            return Invalid;
        }
        public void Invalidate()
        {
            // Propagation stops at a joint that is already invalid, relying on the rule that a
            // stale joint's descendants are stale too; repeated setter calls therefore don't walk
            // the subtree again.
            if (!Invalid)
            {
                Invalid = true;
                
                foreach (FBXJoint c in Children)
                {
                    c.Invalidate();
                }
            }
        }
        #endregion

        private void UpdateValues()
        {
            if (Invalid)
            {
                // Scale, rotation and translation come from the animation transform alone, not
                // from the combined world matrix.
                Matrix4x4Utils.Decompose(AnimationTransform,out FScale, out FRotation,out FTranslation);

                // The joint's own animation and base matrices precede the parent's combined matrix
                // in the product; reading Parent.CombinedTransform recomputes the parent first if
                // it is stale.
                if(Parent != null)
                FCombinedTransform = AnimationTransform * BaseTransform * Parent.CombinedTransform;
                else
                FCombinedTransform = AnimationTransform * BaseTransform;

                Invalid = false;
            }
        }
    }

}
