/*
 * Shows a window listing an FBX scene's node hierarchy and its objects, toggled by the Show Window
 * pin. Evaluate queues FBXEvaluate on the scene's thread context only when that context is idle,
 * either when the scene GUID changes or when Show flips for the same scene. FBXEvaluate builds a
 * fresh window each time, registers it under "SceneExplorer" in the context's shared Forms
 * (closing any earlier one), and fills two trees from the scene's root node and scene object. When
 * Show is off, it only hides the current window.
 */
namespace VVVV.Nodes.FBX
{
    using fbxsdk;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Windows.Forms;
    using VVVV.FBX;
    using VVVV.PluginInterfaces.V1;
    using VVVV.PluginInterfaces.V2;
    using VVVV.Utils.VMath;

    [PluginInfo(Name="SceneExplorer", Category="FBX", Author="cynomex", Tags="import, scene, asset, treeview", AutoEvaluate=true)]
    public class FBXSceneExplorerNode : IPluginEvaluate, IPartImportsSatisfiedNotification
    {
        [Input("Scene")]
        public Pin<FBXSceneWrapper> FScene;
        [Input("Show Window")]
        public Pin<bool> FShow;
        [Import]
        public IPluginHost2 PluginHost;
        /// <summary>
        /// Replaced on every show, so it always refers to the most recently created window.
        /// </summary>
        private FBXSceneExplorerWindow Window;
        private unsafe FbxScene* Scene;
        private string PrevSceneGUID;
        private bool prevshow;

        public virtual void Evaluate(int SpreadMax)
        {
            if (this.FScene.IsConnected && this.FScene.SliceCount > 0 && this.FScene[0] != null)
            {
                string pActualSceneGUID = this.FScene[0].GUID;
                if (!this.FScene[0].FBXThreadContext.Working)
                {
                    // A Show toggle queues work only for an unchanged scene; a new GUID is handled
                    // by the branch below, so one frame never queues FBXEvaluate twice.
                    if (this.prevshow != this.FShow[0] && this.PrevSceneGUID.Equals(pActualSceneGUID))
                    {
                        this.FScene[0].FBXThreadContext.Action = this.FBXEvaluate;
                        this.FScene[0].FBXThreadContext.Set = true;
                    }
                    this.prevshow = this.FShow[0];
                    if (!this.PrevSceneGUID.Equals(pActualSceneGUID))
                    {
                        this.PrevSceneGUID = pActualSceneGUID;
                        this.FScene[0].FBXThreadContext.Action = this.FBXEvaluate;
                        this.FScene[0].FBXThreadContext.Set = true;
                    }
                }
            }
        }

        public virtual void OnImportsSatisfied()
        {
            // Evaluate calls Equals on this field, so it must be set before the first Evaluate.
            this.PrevSceneGUID = "";
        }

        private unsafe void FBXEvaluate()
        {
            if (this.FShow[0])
            {
                this.Window = new FBXSceneExplorerWindow();
                // Closing the registered window before replacing it keeps a single explorer window
                // per thread context.
                if (this.FScene[0].FBXThreadContext.Forms.ContainsKey("SceneExplorer"))
                {
                    this.FScene[0].FBXThreadContext.Forms["SceneExplorer"].Close();
                    this.FScene[0].FBXThreadContext.Forms["SceneExplorer"] = this.Window;
                }
                else
                {
                    this.FScene[0].FBXThreadContext.Forms.Add("SceneExplorer", this.Window);
                }
                this.Window.Show();
                this.Window.InitializeComponent();
                this.Window.Activate();
                // Drops the previously added scene subtree before the root node is added again.
                if (this.Window.SceneTreeNode.FirstNode != null)
                {
                    this.Window.SceneTreeNode.FirstNode.Remove();
                }
                this.Window.AddNodeToTree(this.FScene[0].Object->GetRootNode(), this.Window.SceneTreeNode);
                this.Window.AddObjectToTree((FbxObject*) this.FScene[0].Object, this.Window.ObjectTreeNode);
                this.Window.Update();
            }
            else
            {
                // Window is still null if Show has never been on, so there is nothing to hide.
                if (this.Window != null)
                {
                    this.Window.Hide();
                }
            }
        }

        /// <summary>
        /// Toggles the existing window without rebuilding its trees; it needs Window to have been
        /// created first.
        /// </summary>
        private void SetWindowVisibility()
        {
            if (this.FShow[0])
            {
                this.Window.Show();
            }
            else
            {
                this.Window.Hide();
            }
        }
    }
}
