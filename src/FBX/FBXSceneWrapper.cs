using System;

using VVVV.Core.Logging;
using VVVV.SkeletonInterfaces;

using fbxsdk;

namespace VVVV.FBX
{
    /// <summary>
    /// An imported scene as the nodes pass it on: the FBX scene, its joint hierarchy, its media
    /// folder and the worker thread that owns it.
    /// </summary>
    public unsafe class FBXSceneWrapper
    {
        public FbxScene* Object;
        public String GUID;
        public Skeleton NodeHierarchy;
        public String FbmFolder;
        public String FbxFileName;

        public ThreadContext FBXThreadContext;
        public ILogger Logger;

        public String LastMessage;
        public String LastError;
        public String LastSuccess;
    }
}
