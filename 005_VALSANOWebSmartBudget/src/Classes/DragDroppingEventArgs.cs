/*
 * Passes a drag-drop target node and the dragged node to event handlers, together with a Cancel
 * flag that handlers may set. Both nodes are fixed in the constructor.
 */
namespace VALSANO.Web.SmartBudget.Classes {
    using Infragistics.Win.UltraWinTree;
    using VALSANO.Web.SmartBudget.Interfaces;

    public class DragDroppingEventArgs : System.EventArgs {
        private readonly UltraTreeNode m_targetNode;
        private readonly UltraTreeNode m_draggedNode;
        /// <summary>
        /// Starts false and stays false unless a handler assigns Cancel.
        /// </summary>
        private bool m_cancel;

        public DragDroppingEventArgs(UltraTreeNode targetNode, UltraTreeNode draggedNode
            ) {
            m_targetNode = targetNode;
            m_draggedNode = draggedNode;
        }

        public UltraTreeNode TargetNode {
            get { return m_targetNode; }
        }
        public UltraTreeNode DraggedNode {
            get { return m_draggedNode; }
        }

        public bool Cancel {
            get { return m_cancel; }
            set { m_cancel = value; }
        }
    }
}
