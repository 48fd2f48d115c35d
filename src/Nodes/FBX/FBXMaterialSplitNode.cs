/*
 * Defines a material property record and a node that runs FBXEvaluate on the incoming scene's FBX
 * worker whenever the scene GUID changes. The node then blocks until the worker signals back.
 * Frames where the worker is busy are skipped, so each distinct GUID is processed once it can be.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

using VVVV.Core.Logging;
using VVVV.Utils.VMath;

using fbxsdk;

using VVVV.FBX;

namespace VVVV.Nodes.FBX
{
    /// <summary>
    /// Named material property holding numeric values and texture paths; its Dispose has nothing to
    /// release.
    /// </summary>
    public class MaterialProperty : IDisposable
    {
        public String Name;
        public List<Double> Values;
        public List<String> TexturePaths;

        public MaterialProperty()
        {
            Values = new List<Double>();
            TexturePaths = new List<String>();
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
    #region nodeinfo
    [PluginInfo(Name = "Materials",
    Category = "FBX",
    Author = "cynomex",
    Tags = "import, scene, asset")]
    #endregion nodeinfo
    public unsafe partial class FBXMaterialSplitNode : IPluginEvaluate, IDisposable, IPartImportsSatisfiedNotification
    {
        [Input("Scene")]
        public Pin<FBXSceneWrapper> FScene;
        
        [Output("Name")]
        public ISpread<string> FName;

        [Output("Shading Model")]
        public ISpread<string> FShadModel;

        [Output("Multilayer")]
        public ISpread<bool> FMultilayer;
        
        [Output("Properties")]
        public ISpread<ISpread<MaterialProperty>> FProp;

        private String PrevSceneGUID;

        private FbxAnimStack* CurrAnimStack;
        private int SelectedAnimStack;

        [ImportingConstructor()]
        public FBXMaterialSplitNode(IPluginHost host)
        {
        }

        public void OnImportsSatisfied()
        {
            // Initialized here so the Equals call in Evaluate always has an instance to compare
            // against.
            this.PrevSceneGUID = "";
        }

        public void Evaluate(int SpreadMax)
        {
            if (this.FScene.IsConnected)
            {
                if(this.FScene.SliceCount == 0) return;
                if(this.FScene[0] == null) return;
                // A busy worker skips the frame without recording the GUID, so the check repeats
                // on the next frame.
                if(this.FScene[0].FBXThreadContext.Working) return;
                String guid = this.FScene[0].GUID;

                if(!this.PrevSceneGUID.Equals(guid))
                {
                    this.FScene[0].FBXThreadContext.Action = FBXEvaluate;
                    this.FScene[0].FBXThreadContext.Set = true;
                    // Blocks the calling thread until the worker signals the caller handle, so
                    // FBXEvaluate has finished before Evaluate returns.
                    this.FScene[0].FBXThreadContext.CallerWaitHandle.WaitOne();
                }

                this.PrevSceneGUID = guid;
            }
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
