/*
 * Loads an operation's links from the server when the form opens and shows them as a tree. Each
 * row links an operation OPER to a related operation REL_OPER. Operations that list the current
 * one as related become roots with the current operation under them, and operations the current
 * one lists become its children. When no row names the current operation as related, it becomes
 * the only root.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinTree;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Дерево связей операции: головные операции, сама операция и связанные с ней
    /// </summary>
    public class FormOperationTree : Form
    {
        #region Поля

        private readonly string m_operationNum;
        private UltraTree m_tree;
        private Button m_close;

        #endregion

        /// <param name="operationNum">номер (код) операции</param>
        public FormOperationTree(string operationNum)
        {
            m_operationNum = operationNum;
            InitializeComponent();
            Text = string.Format("Дерево операции {0}", operationNum);
            Load += FormOperationTree_Load;
        }

        #region Обработчики

        private void FormOperationTree_Load(object sender, EventArgs e)
        {
            // If the server call reports an error the form stays open with an empty tree.
            ServerResult result = new OperationTree(m_operationNum).GetRelation();
            if (CommonUtils.ShowErrMsg(result, "Ошибка получения дерева операций. "))
                return;
            // The result data is taken as a DataSet and only its first table is read.
            BuildTree((((ServerQueryResult)result).Data as DataSet).Tables[0]);
            m_tree.ExpandAll();
        }

        #endregion

        #region Закрытые методы

        /// <summary>
        /// Операции, для которых текущая связанная (OPER -> REL_OPER), становятся корнями; под текущей - связанные с ней
        /// </summary>
        private void BuildTree(DataTable relations)
        {
            // Until a row names this operation as related, its node text is just its number.
            UltraTreeNode current = new UltraTreeNode(m_operationNum, m_operationNum);
            bool hasParent = false;
            foreach (DataRow row in relations.Rows)
            {
                string oper = row["OPER"].ToString(), relOper = row["REL_OPER"].ToString();
                // A row where the current operation is OPER describes one of its children; a row
                // where it is REL_OPER describes one of its parents.
                if (oper == m_operationNum)
                {
                    current.Nodes.Add(new UltraTreeNode(relOper, NodeText(row)));
                }
                else if (relOper == m_operationNum)
                {
                    current.Text = NodeText(row);
                    UltraTreeNode parent = m_tree.Nodes.Add(oper, oper);
                    // Only the first parent gets the real node, which also collects the children
                    // from every row; later parents get a fresh node with just the current text,
                    // so the children appear once, under the first parent.
                    parent.Nodes.Add(hasParent ? new UltraTreeNode(m_operationNum, current.Text) : current);
                    hasParent = true;
                }
            }
            // With no parent rows the current node becomes the root, still with all children added
            // from OPER rows.
            if (!hasParent)
                m_tree.Nodes.Add(current);
        }

        private static string NodeText(DataRow row)
        {
            // The text always describes REL_OPER: for a child row that is the child, for a parent
            // row it is the current operation, e.g. number, short name, then debit and credit as
            // "(Дт D, Кт C)".
            return string.Format("{0} {1} (Дт {2}, Кт {3})", row["REL_OPER"], row["OPER_SNAME"], row["CDEBIT"], row["CCREDIT"]);
        }

        private void InitializeComponent()
        {
            m_tree = new UltraTree();
            m_close = new Button();
            SuspendLayout();

            m_tree.SetBounds(8, 8, 464, 296);
            m_tree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_close.Text = "Закрыть";
            m_close.SetBounds(388, 312, 84, 24);
            m_close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_close.DialogResult = DialogResult.Cancel;

            ClientSize = new Size(480, 344);
            Controls.Add(m_tree);
            Controls.Add(m_close);
            CancelButton = m_close;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        #endregion
    }
}
