// Stand-in for Infragistics WinForms (UltraWinTree): the selected nodes of a tree.
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinTree
{
    /// <summary>
    /// Выделенные узлы дерева
    /// </summary>
    public class SelectedNodesCollection
    {
        private readonly List<UltraTreeNode> m_nodes = new List<UltraTreeNode>();

        internal SelectedNodesCollection(UltraTreeNode selected)
        {
            if (selected != null)
                m_nodes.Add(selected);
        }

        public int Count
        {
            get { return m_nodes.Count; }
        }

        public UltraTreeNode this[int index]
        {
            get { return m_nodes[index]; }
        }
    }
}
