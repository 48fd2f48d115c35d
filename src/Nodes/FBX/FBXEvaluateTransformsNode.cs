/*
 * Turns baked per-joint animation files into animated skeleton copies, one per output slice. When
 * the scene GUID or slice count changes, Evaluate rebuilds the joint name, ID and parent-ID lists.
 * It also refreshes the AnimStack enum from the .fbba files in the scene's FBM folder and
 * deep-copies the scene hierarchy into every slice. EvaluateBones then loads the selected baked
 * file into a per-slice memory buffer, maps Time to a sample position and writes interpolated
 * matrices into each joint's BaseTransform. Per-slice header values live in parallel spreads
 * indexed by slice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using System.IO; 

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

using VVVV.Utils;
using VVVV.Utils.Streams;
using VVVV.Utils.VMath;
using VVVV.SkeletonInterfaces;

using fbxsdk;

using VVVV.FBX;

namespace VVVV.Nodes.FBX
{
    [PluginInfo(Name = "EvaluateTransforms",
    Category = "FBX",
    Author = "cynomex",
    Tags = "import, scene, asset, treeview")]
    public unsafe class FBXEvaluateTransformsNode : IPluginEvaluate
    {
        [Import()]
        public IPluginHost2 PluginHost;

        [Input("Scene")]
        public Pin<FBXSceneWrapper> FScene;
        [Input("Time")]
        public Pin<double> FTimeIn;

        public IEnumIn FAnimStackIn;

        [Input("Relative")]
        public ISpread<bool> FRelative;

        [Output("Node Transform Hierarchy")]
        public ISpread<Skeleton> FSkeletonOutput;

        [Output("Joint Names", Visibility = PinVisibility.OnlyInspector)]
        public ISpread<string> FJointList;
        [Output("Joint ID's", Visibility = PinVisibility.OnlyInspector)]
        public ISpread<int> FJointIDs;
        [Output("Joint Parent ID's", Visibility = PinVisibility.OnlyInspector)]
        public ISpread<int> FJointPIDs;

        [Output("Absolute Time")]
        public ISpread<double> FAbsTime;

        private FbxScene* Scene;
        private String PrevSceneGUID;

        /// <summary>
        /// Larger of the AnimStack and Time slice counts; PrevSprMax keeps the previous frame's
        /// value so EvaluateBones can detect a resize.
        /// </summary>
        private int SprMax;
        private int PrevSprMax;

        private string Nodepath;
        private string AnimStackEnumName;
        /// <summary>
        /// Per-slice copy of a baked file plus its three header ints, all resized together to the
        /// slice count in Evaluate.
        /// </summary>
        private Spread<MemoryStream> BakedAnimStack;
        private Spread<int> SampSize;
        private Spread<int> SampCount;
        private Spread<int> SampRate;
        private Spread<int> JointID;

        [ImportingConstructor()]
        public FBXEvaluateTransformsNode(IPluginHost host)
        {
            this.PrevSceneGUID = "";
            host.GetNodePath(false, out this.Nodepath);
            // The enum name includes the node path so each node instance gets its own AnimStack
            // list, starting with the single entry "none".
            this.AnimStackEnumName = "FBX4V.AnimStack." + this.Nodepath;
            EnumManager.UpdateEnum(this.AnimStackEnumName, "none", new string[] { "none" });

            host.CreateEnumInput("AnimStack", TSliceMode.Dynamic, TPinVisibility.True, out this.FAnimStackIn);
            this.FAnimStackIn.SetSubType(this.AnimStackEnumName);

            this.BakedAnimStack = new Spread<MemoryStream>();
            this.SampSize = new Spread<int>();
            this.SampCount = new Spread<int>();
            this.SampRate = new Spread<int>();
            this.JointID = new Spread<int>();
        }

        public void Evaluate(int SpreadMax)
        {
            // Example: 2 AnimStack slices and 5 Time slices give 5 output skeletons.
            this.SprMax = Math.Max(this.FAnimStackIn.SliceCount, this.FTimeIn.SliceCount);

            if (!this.FScene.IsConnected)
            {
                this.FSkeletonOutput.SliceCount = 0;
                return;
            }
            if (this.FScene.SliceCount == 0)
            {
                this.FSkeletonOutput.SliceCount = 0;
                return;
            }
            if(this.FScene[0] == null)
            {
                this.FSkeletonOutput.SliceCount = 0;
                return;
            }
            
            // Compared before resizing, so this tells whether the slice count changed since the
            // last frame.
            bool sameSlices = this.FSkeletonOutput.SliceCount == this.SprMax;
            this.FSkeletonOutput.SliceCount = this.SprMax;
            this.FAbsTime.SliceCount = this.SprMax;
            this.BakedAnimStack.SliceCount = this.SprMax;
            this.SampSize.SliceCount = this.SprMax;
            this.SampCount.SliceCount = this.SprMax;
            this.SampRate.SliceCount = this.SprMax;
            this.JointID.SliceCount = this.SprMax;

            string guid = this.FScene[0].GUID;

            // Same scene and slice count: skeletons are reused and only re-evaluated when
            // AnimStack or Time changed.
            if (this.PrevSceneGUID.Equals(guid) && sameSlices)
            {
                // Nothing changed: the existing skeletons are kept and the output is flagged
                // unchanged so downstream nodes can skip work.
                if (!this.FAnimStackIn.PinIsChanged && !this.FTimeIn.Stream.IsChanged)
                {
                    this.FSkeletonOutput.Stream.IsChanged = false;
                }
                else
                {
                    for (int i = 0; i < this.SprMax; i++)
                    {
                        this.EvaluateBones(i);
                    }
                    this.FSkeletonOutput.Stream.IsChanged = true;
                }
            }
            else
            {
                // New scene or slice count: joint name/ID/parent outputs are rebuilt and every
                // slice gets a fresh deep copy of the hierarchy.
                this.FJointList.SliceCount = this.FScene[0].NodeHierarchy.JointTable.Count;
                this.FJointIDs.SliceCount = this.FScene[0].NodeHierarchy.JointTable.Count;
                this.FJointPIDs.SliceCount = this.FScene[0].NodeHierarchy.JointTable.Count;

                //Get list of all BoneNames
                int ji = 0;

                // ji advances for every table entry, so a non-FBXJoint entry leaves its slot in
                // the three lists unchanged; a joint without an FBXJoint parent reports -1.
                foreach (var j in this.FScene[0].NodeHierarchy.JointTable.Values)
                {
                    var bone = j as FBXJoint;
                    if (bone != null)
                    {
                        this.FJointList[ji] = bone.Name;
                        this.FJointIDs[ji] = bone.Id;

                        var parent = bone.Parent as FBXJoint;

                        if(parent != null)
                        {
                            this.FJointPIDs[ji] = parent.Id;
                        }
                        else
                        {
                            this.FJointPIDs[ji] = -1;
                        }
                    }
                    ji++;
                }
                
                this.EvaluateEnums();

                for (int i = 0; i < this.SprMax; i++)
                {
                    // Each slice gets its own joint objects, so writing base transforms for one
                    // slice cannot affect another slice or the scene's shared hierarchy.
                    this.FSkeletonOutput[i] = (Skeleton)this.FScene[0].NodeHierarchy.DeepCopy();
                    this.EvaluateBones(i);
                }
                this.FSkeletonOutput.Stream.IsChanged = true;
            }
            // Updated only after the slices are evaluated, so during the rebuild loop
            // EvaluateBones still sees the old GUID and reloads its baked file.
            this.PrevSceneGUID = guid;
            this.PrevSprMax = this.SprMax;
        }
        private void EvaluateEnums()
        {
            // Each .fbba file becomes an entry named after the file without extension, the first
            // being the default; with no files the enum keeps its previous entries.
            var fbms = Directory.GetFiles(this.FScene[0].FbmFolder, "*.fbba");
            int c;
            if ((c = fbms.Length) > 0)
            {
                var entries = new string[c];
                for (int i = 0; i < c; i++)
                {
                    entries[i] = Path.GetFileNameWithoutExtension(fbms[i]);
                }
                EnumManager.UpdateEnum(this.AnimStackEnumName, entries[0], entries);
            }
        }
        private void EvaluateBones(int ii)
        {
            string AnimStackName = null;

            // The baked file is reread only when the AnimStack selection, the scene or the slice
            // count changed; otherwise the buffer from an earlier frame is reused.
            if (this.FAnimStackIn.PinIsChanged || !this.PrevSceneGUID.Equals(this.FScene[0].GUID) || this.PrevSprMax != this.SprMax)
            {
                this.FAnimStackIn.GetString(ii, out AnimStackName);

                string bakedFilePath = Path.Combine(this.FScene[0].FbmFolder, AnimStackName + ".fbba");

                // A missing file returns early and leaves any earlier buffer for this slice in
                // place.
                if (!File.Exists(bakedFilePath)) return;

                FileStream input = new FileStream(bakedFilePath, FileMode.Open, FileAccess.Read);
                
                if(this.BakedAnimStack[ii] != null) this.BakedAnimStack[ii].Dispose();

                this.BakedAnimStack[ii] = new MemoryStream();

                this.BakedAnimStack[ii].SetLength(input.Length);
                this.BakedAnimStack[ii].Position = 0;
                input.Position = 0;
                input.CopyTo(this.BakedAnimStack[ii]);
                input.Close();
                
                this.BakedAnimStack[ii].Position = 0;

                // The header is three ints read from position 0: bytes per sample, sample count
                // and samples per second.
                this.SampSize[ii] = FBXUtils.ReadInt(this.BakedAnimStack[ii]);
                this.SampCount[ii] = FBXUtils.ReadInt(this.BakedAnimStack[ii]);
                this.SampRate[ii] = FBXUtils.ReadInt(this.BakedAnimStack[ii]);

                // A rejected header clears the buffer and zeroes the count, so the guard below
                // skips this slice until a valid file is loaded.
                if (this.SampSize[ii] <= 0 || this.SampCount[ii] < 2 || this.SampRate[ii] <= 0)
                {
                    this.BakedAnimStack[ii].Dispose();
                    this.BakedAnimStack[ii] = null;
                    this.SampCount[ii] = 0;
                    return;
                }
            }

            if (this.BakedAnimStack[ii] == null || this.SampSize[ii] <= 0 || this.SampCount[ii] < 2 || this.SampRate[ii] <= 0) return;

            double AbsTimeSec = this.FTimeIn[ii];

            // Absolute mode maps seconds to samples by the rate: rate 30 and time 1.5 give
            // position 45.
            double AbsSamplePos = this.SampRate[ii] * AbsTimeSec;
            if(FRelative[ii])
            {
                // Relative mode spans the whole clip for times 0 to 1: with 31 samples, time 0.5
                // gives position 15.
                AbsSamplePos = (this.SampCount[ii] - 1) * AbsTimeSec;
            }

            // Reported back in seconds; in relative mode 15 samples at rate 30 read as 0.5 s.
            FAbsTime[ii] = AbsSamplePos / this.SampRate[ii];

            int mSampCount = this.SampCount[ii];
            // Wraps over count - 1 intervals so the clip loops: 31 samples and position 45.25 give
            // index 15 with fraction 0.25, between samples 15 and 16.
            int IntegerPart = (int)Math.Floor(AbsSamplePos) % (mSampCount - 1);
            double FractionalPart = AbsSamplePos - Math.Floor(AbsSamplePos);

            Matrix4x4 tmat;
            Matrix4x4 parmat;

            //bone0 id always the root
            foreach(var j in this.FSkeletonOutput[ii].JointTable.Values)
            {
                var bone = j as FBXJoint;
                if (bone != null)
                {
                    if (bone.Id == 0) //root node always exported with translation rotation and scale zero for every single sample
                    {
                        // The root's base transform is reset to identity on each evaluation
                        // instead of being read from the file.
                        var mt = new Matrix4x4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

                        bone.BaseTransform = mt;
                    }
                    else
                    {
                        if (!this.HasSamples(ii, bone.Id)) continue;

                        // Each joint owns a block of SampCount * SampSize bytes after the 12-byte
                        // header, ordered by Id; with 31 samples of 64 bytes, Id 3 starts at 3 *
                        // 1984 + 12 = 5964.
                        int NodeOffset = mSampCount * this.SampSize[ii];
                        int c = bone.Id * NodeOffset + 12;
                        tmat = FBXUtils.ReadSampleLinear(this.BakedAnimStack[ii], IntegerPart, FractionalPart, c, this.SampSize[ii], this.SampCount[ii] - 1);

                        var parent = bone.Parent as FBXJoint;

                        if (parent != null)
                        {
                            int parentNodeOffset = mSampCount * this.SampSize[ii];
                            int parentc = parent.Id * parentNodeOffset + 12;

                            // The root carries identity, so a direct child's sample is already
                            // relative to its parent.
                            if(parent.Id == 0)
                            {
                                bone.BaseTransform = tmat;
                            }
                            else if (this.HasSamples(ii, parent.Id))
                            {
                                // Multiplying by the inverse of the parent's sampled matrix makes
                                // this joint's matrix relative to its parent; if the parent has no
                                // samples, the previous base transform is kept.
                                parmat = VMath.Inverse(FBXUtils.ReadSampleLinear(this.BakedAnimStack[ii], IntegerPart, FractionalPart, parentc, this.SampSize[ii], this.SampCount[ii] - 1));
                                bone.BaseTransform = tmat * parmat;
                            }
                        }
                        else
                        {
                            bone.BaseTransform = tmat;
                        }
                    }
                }
            }
        }
        private bool HasSamples(int ii, int id)
        {
            // Counts how many full joint blocks fit after the header and checks that id indexes
            // one of them; the product is widened to long so large counts do not overflow int.
            long nodeSize = (long)this.SampCount[ii] * this.SampSize[ii];
            return id >= 0 && (long)id < (this.BakedAnimStack[ii].Length - 12) / nodeSize;
        }
    }
}
