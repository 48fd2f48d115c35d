using System.Windows.Forms;

using fbxsdk;

namespace VVVV.Nodes.FBX
{
    /// <summary>
    /// Shows a scene's node tree and object tree. The node calls InitializeComponent after Show.
    /// </summary>
    public unsafe class FBXSceneExplorerWindow : Form
    {
        public TreeView Tree;
        public TreeNode SceneTreeNode;
        public TreeNode ObjectTreeNode;

        public void InitializeComponent()
        {
            this.Text = "FBX Scene Explorer";
            this.Width = 400;
            this.Height = 600;
            this.Tree = new TreeView();
            this.Tree.Dock = DockStyle.Fill;
            this.SceneTreeNode = this.Tree.Nodes.Add("Scene");
            this.ObjectTreeNode = this.Tree.Nodes.Add("Objects");
            this.Controls.Add(this.Tree);
        }

        /// <summary>Adds the node, its name and attribute type, and below it its children.</summary>
        public void AddNodeToTree(FbxNode* node, TreeNode parent)
        {
            var attribute = node->GetNodeAttribute();
            var item = parent.Nodes.Add(node->GetName() + " (" + (attribute != null ? attribute->GetAttributeType() : FbxNodeAttribute.EType.eUnknown) + ")");
            for (int i = 0; i < node->GetChildCount(); i++)
            {
                this.AddNodeToTree(node->GetChild(i), item);
            }
            parent.Expand();
        }

        /// <summary>Adds the object, its class and name, and below it the objects connected to it as sources.</summary>
        public void AddObjectToTree(FbxObject* obj, TreeNode parent)
        {
            var item = parent.Nodes.Add(obj->GetTypeName() + " " + obj->GetName());
            if (parent.Level < 2) parent.Expand();
            for (int i = 0; i < obj->GetSrcObjectCount(); i++)
            {
                this.AddObjectToTree(obj->GetSrcObject(i), item);
            }
        }
    }
}
