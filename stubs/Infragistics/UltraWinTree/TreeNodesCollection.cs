// Stand-in for Infragistics WinForms (UltraWinTree): the child nodes of a tree or a node.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinTree
{
    /// <summary>
    /// Дочерние узлы
    /// </summary>
    public class TreeNodesCollection
    {
        private readonly TreeNodeCollection m_nodes;

        internal TreeNodesCollection(TreeNodeCollection nodes)
        {
            m_nodes = nodes;
        }

        public void Add(UltraTreeNode node)
        {
            m_nodes.Add(node);
            UltraTree tree = node.TreeView as UltraTree;
            if (tree != null)
                tree.ApplyImages(node);
        }

        public UltraTreeNode Add(string key, string text)
        {
            UltraTreeNode node = new UltraTreeNode(key, text);
            Add(node);
            return node;
        }
    }
}
