// Stand-in for Infragistics WinForms (UltraWinTree): the tree, on TreeView (one selected node, own clipboard).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinTree
{
    /// <summary>
    /// Дерево: узлы с картинками, правка подписей, вырезать/копировать/вставить, удаление
    /// </summary>
    public class UltraTree : TreeView
    {
        private readonly Override m_override = new Override();
        /// <summary>Скопированные (вырезанные) узлы</summary>
        private readonly List<UltraTreeNode> m_clipboard = new List<UltraTreeNode>();

        public UltraTree()
        {
            ImageList = new ImageList();
        }

        public new TreeNodesCollection Nodes
        {
            get { return new TreeNodesCollection(base.Nodes); }
        }

        public Override Override
        {
            get { return m_override; }
        }

        /// <summary>
        /// Holds at most the single node selected in the underlying TreeView, whereas UltraTree
        /// lets several nodes be selected at once.
        /// </summary>
        public SelectedNodesCollection SelectedNodes
        {
            get { return new SelectedNodesCollection(SelectedNode as UltraTreeNode); }
        }

        #region Editing
        /// <summary>Выделенные узлы вырезаны</summary>
        public event AfterCutEventHandler AfterCut;
        /// <summary>Узлы буфера вставлены</summary>
        public event AfterPasteEventHandler AfterPaste;
        /// <summary>Узлы удалены</summary>
        public event EventHandler AfterDelete;

        public void CopySelectedNodes()
        {
            m_clipboard.Clear();
            UltraTreeNode node = SelectedNode as UltraTreeNode;
            if (node != null)
                m_clipboard.Add(node.Copy());
        }

        public void CutSelectedNodes()
        {
            CopySelectedNodes();
            if (SelectedNode == null)
                return;
            SelectedNode.Remove();
            if (AfterCut != null)
                AfterCut(this, new AfterCutEventArgs());
        }

        /// <summary>Вставляет копии узлов буфера в выделенный узел (или в корень), если вставка разрешена</summary>
        public void PasteNodes()
        {
            if (m_override.AllowPaste != DefaultableBoolean.True)
                return;
            UltraTreeNode parent = SelectedNode as UltraTreeNode;
            TreeNodesCollection target = parent == null ? Nodes : parent.Nodes;
            foreach (UltraTreeNode node in m_clipboard)
                target.Add(node.Copy());
            if (m_clipboard.Count > 0 && AfterPaste != null)
                AfterPaste(this, new AfterPasteEventArgs());
        }

        /// <summary>
        /// Handles only DeleteNodes, which removes the selected node; every other action starts
        /// label editing on it, and shift and control are ignored. UltraTree instead performs the
        /// action that is named.
        /// </summary>
        public bool PerformAction(UltraTreeAction action, bool shift, bool control)
        {
            UltraTreeNode node = SelectedNode as UltraTreeNode;
            if (node == null)
                return false;
            if (action == UltraTreeAction.DeleteNodes)
            {
                node.Remove();
                if (AfterDelete != null)
                    AfterDelete(this, EventArgs.Empty);
            }
            else
                node.BeginEdit();
            return true;
        }
        #endregion

        #region Images
        /// <summary>Ставит узлу и его потомкам их картинки</summary>
        internal void ApplyImages(UltraTreeNode node)
        {
            node.ImageKey = ImageKey(node.IsExpanded ? node.Override.ExpandedNodeAppearance : node.Override.NodeAppearance);
            node.SelectedImageKey = node.ImageKey;
            foreach (TreeNode child in ((TreeNode)node).Nodes)
            {
                UltraTreeNode ultraChild = child as UltraTreeNode;
                if (ultraChild != null)
                    ApplyImages(ultraChild);
            }
        }

        private string ImageKey(Appearance appearance)
        {
            Image image = appearance.GetImage();
            if (image == null)
                return null;
            string key = RuntimeHelpers.GetHashCode(image).ToString();
            if (!ImageList.Images.ContainsKey(key))
                ImageList.Images.Add(key, image);
            return key;
        }

        protected override void OnAfterExpand(TreeViewEventArgs e)
        {
            UltraTreeNode node = e.Node as UltraTreeNode;
            if (node != null)
                node.ImageKey = node.SelectedImageKey = ImageKey(node.Override.ExpandedNodeAppearance);
            base.OnAfterExpand(e);
        }

        protected override void OnAfterCollapse(TreeViewEventArgs e)
        {
            UltraTreeNode node = e.Node as UltraTreeNode;
            if (node != null)
                node.ImageKey = node.SelectedImageKey = ImageKey(node.Override.NodeAppearance);
            base.OnAfterCollapse(e);
        }
        #endregion
    }
}
