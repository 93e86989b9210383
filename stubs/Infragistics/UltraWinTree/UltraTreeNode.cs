// Stand-in for Infragistics WinForms (UltraWinTree): a tree node, on TreeNode (Key is the node's Name).
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinTree
{
    /// <summary>
    /// Узел дерева с ключом и своими картинками (свёрнут/развёрнут)
    /// </summary>
    public class UltraTreeNode : TreeNode
    {
        private readonly Override m_override = new Override();

        public UltraTreeNode(string key, string text) : base(text)
        {
            Name = key;
        }

        public string Key
        {
            get { return Name; }
        }

        public new TreeNodesCollection Nodes
        {
            get { return new TreeNodesCollection(base.Nodes); }
        }

        public Override Override
        {
            get { return m_override; }
        }

        /// <summary>Выделение узла (в дереве выделен один узел)</summary>
        public bool Selected
        {
            get { return IsSelected; }
            set
            {
                if (TreeView == null)
                    return;
                if (value)
                    TreeView.SelectedNode = this;
                else if (IsSelected)
                    TreeView.SelectedNode = null;
            }
        }

        /// <summary>Начинает правку подписи узла</summary>
        public new void BeginEdit()
        {
            if (TreeView != null)
                TreeView.LabelEdit = true;
            base.BeginEdit();
        }

        /// <summary>Копия узла с его потомками</summary>
        internal UltraTreeNode Copy()
        {
            UltraTreeNode copy = new UltraTreeNode(Name, Text);
            copy.Tag = Tag;
            copy.m_override.NodeAppearance.Image = m_override.NodeAppearance.Image;
            copy.m_override.ExpandedNodeAppearance.Image = m_override.ExpandedNodeAppearance.Image;
            foreach (TreeNode child in base.Nodes)
            {
                UltraTreeNode node = child as UltraTreeNode;
                if (node != null)
                    ((TreeNode)copy).Nodes.Add(node.Copy());
            }
            return copy;
        }
    }
}
