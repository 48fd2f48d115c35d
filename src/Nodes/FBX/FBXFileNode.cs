/*
 * Loads an FBX file on a background worker and publishes the resulting scene wrapper. The
 * constructor starts a task running FBXMainThread, and the shared ThreadContext hands work to it:
 * when Reload is banged, Evaluate assigns LoadFBX to Action and raises Set. Each frame Evaluate
 * mirrors the worker's busy state and publishes the wrapper once importing has finished. It also
 * copies the wrapper's last message, error and success strings to the outputs. The same context is
 * stored on the wrapper so other nodes can queue work on this worker.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

using VVVV.Core.Logging;
using VVVV.Utils.VMath;

using VVVV.SkeletonInterfaces;

using fbxsdk;

using VVVV.FBX;

namespace VVVV.Nodes.FBX
{
    internal class StaticProps
    {
        /// <summary>
        /// Static, so it is shared by all node instances and the notice box appears once per
        /// process rather than once per node.
        /// </summary>
        public static bool MessageShown = false;
    }

    #region nodeinfo
    [PluginInfo(Name = "FBXFile", 
    Category = "FBX", 
    Author = "cynomex",
    Tags = "import, scene, asset")]
    #endregion nodeinfo
    public unsafe partial class FBXFileNode : IPluginEvaluate, IDisposable
    {
        [Import()]
        public IPluginHost2 PluginHost;
        
        [Import()]
        public ILogger FLogger;

        [Input("Filename", StringType = StringType.Filename, FileMask = "FBX (*.fbx)|*.fbx")]
        public Pin<string> FFBXFile;

        [Input("Import Settings", DefaultString = "IOSRoot")]
        public Pin<string> FIOSettings;

        [Input("New Triangulation Method")]
        public Pin<bool> FNewTriang;

        [Input("Remove Bad Polygons")]
        public Pin<bool> FRemoveBadPolys;

        [Input("Bake AnimStacks")]
        public Pin<bool> FBakeAnims;

        [Input("Baking Sampling FPS", DefaultValue = 30)]
        public Pin<int> FBakeFPS;

        [Input("Reload", IsBang = true)]
        public Pin<bool> FReload;
        
        [Output("Scene")]
        public ISpread<FBXSceneWrapper> FScene;

        [Output("Version")]
        public ISpread<string> FVersion;

        [Output("Scene Name")]
        public ISpread<string> FName;

        [Output("Importing")]
        public ISpread<bool> FImporting;

        [Output("Baking AnimStacks")]
        public ISpread<bool> FBakingAnims;
        
        [Output("FBX Thread is Busy")]
        public ISpread<bool> FBusy;

        [Output("FBX Message")]
        public ISpread<string> FFBXMessage;

        [Output("FBX Error")]
        public ISpread<string> FFBXError;

        [Output("FBX Success")]
        public ISpread<string> FFBXSuccess;

        private FbxManager* Manager;
        private FbxImporter* Importer;
        private FbxScene* Scene;

        private FBXSceneWrapper SceneW;

        private Skeleton FSkeleton;

        private ThreadContext FBXMainThreadContext;
        
        private String Nodepath;
        private int JointID;

        private Boolean BakeIt;

        public void Evaluate(int SpreadMax)
        {
            // Evaluate reads and writes only slice 0 of its pins.
            this.FBusy[0] = this.FBXMainThreadContext.Working;
            
            if (this.FReload[0])
            {
                if (this.FFBXFile.SliceCount > 0)
                {
                    if (File.Exists(this.FFBXFile[0]))
                    {
                        // A reload requested while the worker is busy is dropped, and the rest of
                        // this frame's Evaluate is skipped as well.
                        if (this.FBXMainThreadContext.Working) return;

                        this.PluginHost.GetNodePath(false, out this.Nodepath);

                        // A fresh wrapper for each reload; the Scene output keeps the previous
                        // wrapper until the new one is published below.
                        this.SceneW = new FBXSceneWrapper();
                        this.SceneW.FBXThreadContext = this.FBXMainThreadContext;
                        this.SceneW.Logger = this.FLogger;

                        // Remove path from the file name.
                        SceneW.FbxFileName = Path.GetFileName(this.FFBXFile[0]);

                        // Action is filled in before Set is raised, so the job is already in place
                        // when the request is signalled.
                        this.FBXMainThreadContext.Action = LoadFBX;
                        this.FBXMainThreadContext.Set = true;
                    }
                }
            }

            // The wrapper reaches the Scene output only while the Importing flag is up and the
            // worker is idle; clearing the flag makes this happen once per load.
            if (this.FImporting[0] && !this.FBXMainThreadContext.Working)
            {
                this.FScene[0] = this.SceneW;
                this.FImporting[0] = false;
            }

            // Null until the first reload, so the message outputs stay untouched before then.
            if(this.SceneW != null)
            {
                this.FFBXMessage[0] = this.SceneW.LastMessage;
                this.FFBXError[0] = this.SceneW.LastError;
                this.FFBXSuccess[0] = this.SceneW.LastSuccess;
            }
        }

        [ImportingConstructor()]
        public FBXFileNode(IPluginHost host)
        {
            this.FSkeleton = new Skeleton();

            this.FBXMainThreadContext = new ThreadContext();

            this.FBXMainThreadContext.Thread = Task.Factory.StartNew(FBXMainThread);
            if (!StaticProps.MessageShown)
            {
                System.Windows.Forms.MessageBox.Show("VVVV loaded a Non-Commercial version of FBX4V\nNon-Commercial version can be used only for evaluation, education or research. Please do not use it in any commercial project.\nThanks for your understanding!", "FBX4V Non-Commercial Notice");
                StaticProps.MessageShown = true;
            }
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                // Only asks the worker to stop through Quit; the task is not awaited here.
                this.FBXMainThreadContext.Quit = true;
            }
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
