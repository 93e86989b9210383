/*
 * Passes the double-clicked tree node to event handlers; the node is set once in the constructor
 * and is read-only.
 */
namespace VALSANO.Web.SmartBudget.Classes {
    using Infragistics.Win.UltraWinTree;
    using VALSANO.Web.SmartBudget.Interfaces;

    public class DoubleClickNodeEventArgs : System.EventArgs {
        private readonly UltraTreeNode m_node;
        public DoubleClickNodeEventArgs(UltraTreeNode node) {
            m_node = node;
        }

        public UltraTreeNode Node {
            get { return m_node; }
        }
    }
}
