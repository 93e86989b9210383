/*
 * Navigator window that shows the tree built by TreeManager and opens the object behind a
 * double-clicked leaf. The tree is loaded on form Load from whatever the object manager returns.
 * UpdateFromServer reloads it with a forced download. Toolbar clicks are handed to a plugin with
 * the tool key, and the plugin asks ResolveArgument for this form and the argument list.
 */
using System;
using System.Windows.Forms;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Win.UltraWinTree;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Client
{
    /// <summary>
    /// Навигатор: дерево объектов комплекса (документы, справочники, отчеты);
    /// двойной щелчок по объекту открывает его список, по отчету - окно отчета
    /// </summary>
    public class FormNavigator : Form
    {
        #region Fields

        /// <summary>
        /// Ключ кнопки обновления навигатора с сервера
        /// </summary>
        private const string REFRESH_KEY = "refresh";

        /// <summary>
        /// Начало кода отчета (запроса, squeryCode)
        /// </summary>
        private const string REPORT_PREFIX = "SQUERY";

        private UltraTree m_tree;
        private UltraToolbarsManager m_utm;

        #endregion

        #region Constructors

        public FormNavigator()
        {
            InitializeComponent();
            // The first load happens when the form is shown, not when it is constructed.
            Load += delegate { LoadTree(TreeManager.GetTreeManager()); };
        }

        #endregion

        #region Public

        /// <summary>
        /// Перечитать дерево навигатора с сервера
        /// </summary>
        public void UpdateFromServer()
        {
            TreeManager treeManager = TreeManager.GetTreeManager();
            // Sets isDownloadForced on the TreeManager from GetTreeManager before loading; the
            // Load path leaves the flag as it is.
            treeManager.ManagerParams.isDownloadForced = true;
            LoadTree(treeManager);
        }

        #endregion

        #region Private

        /// <summary>
        /// Every toolbar click, the refresh button included, goes only to the plugin call with the
        /// clicked tool's key.
        /// </summary>
        private void InitializeComponent()
        {
            Name = "FormNavigator";
            Text = "Навигатор";

            m_tree = new UltraTree();
            m_tree.Dock = DockStyle.Fill;
            m_tree.DoubleClick += TreeDoubleClick;
            Controls.Add(m_tree);

            m_utm = new UltraToolbarsManager();
            m_utm.DockWithinContainer = this;
            m_utm.MdiMergeable = false;
            m_utm.ToolClick += delegate(object sender, ToolClickEventArgs e)
            {
                Utils.ExecutePlugin("SmartBudget.GetServerDocumentsList()", ResolveArgument, e.Tool.Key);
            };
            ButtonTool refresh = new ButtonTool(REFRESH_KEY);
            refresh.SharedProps.Caption = "Обновить";
            refresh.SharedProps.ToolTipText = "Обновить навигатор с сервера";
            m_utm.Tools.Add(refresh);
            UltraToolbar toolbar = new UltraToolbar("navigator");
            m_utm.Toolbars.AddRange(new UltraToolbar[] { toolbar });
            toolbar.Tools.AddTool(REFRESH_KEY);
            UltraToolbarsDockArea top = new UltraToolbarsDockArea();
            top.DockedPosition = DockedPosition.Top;
            top.ToolbarsManager = m_utm;
            Controls.Add(top);
        }

        /// <summary>
        /// Загрузка узлов навигатора (из кэша или с сервиса) и построение дерева
        /// </summary>
        private void LoadTree(TreeManager treeManager)
        {
            // A null manager and a null object take the same error path; the user message is added
            // only when the manager parameters hold a Result.
            ObjectManager manager = ObjectManager.PrepareManager(treeManager);
            object nodes = manager == null ? null : manager.GetManagedObject();
            if (nodes == null)
            {
                string message = treeManager.ManagerParams.Result == null ? string.Empty : treeManager.ManagerParams.Result.UserMessage;
                ClientLogger.Error(string.Format("Навигатор не загружен. {0}", message));
                MessageBox.Show(string.Format("Не удалось загрузить навигатор. {0}", message), "Ошибка",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Old nodes are cleared only after a successful load, so a failed reload keeps the
            // previous tree; BeginUpdate and EndUpdate hold repainting while BuildTree adds nodes.
            m_tree.BeginUpdate();
            ((TreeView)m_tree).Nodes.Clear();
            treeManager.BuildTree(m_tree);
            m_tree.EndUpdate();
        }

        /// <summary>
        /// Двойной щелчок: узел-объект открывает список его документов или записей справочника
        /// </summary>
        private void TreeDoubleClick(object sender, EventArgs e)
        {
            UltraTreeNode node = m_tree.SelectedNode as UltraTreeNode;
            TreeLeaf leaf = node == null ? null : node.Tag as TreeLeaf;
            // Parent nodes and leaves with empty text open nothing; the leaf's ToString() is the
            // object or report code used below.
            if (leaf == null || leaf.IsParent || leaf.ToString().Length == 0)
            {
                return;
            }
            ClientLogger.Debug(string.Format("Открытие объекта навигатора [{0}] узла [{1}]", leaf, node.Key));
            // Codes starting with SQUERY open a report: a ReportClass around a new FormNewReport
            // gets its toolbar, then its controls, then is drawn. Any other code opens a document
            // list for the code and node key.
            if (leaf.ToString().StartsWith(REPORT_PREFIX))
            {
                ReportClass report = new ReportClass(new FormNewReport(), "null", node.Key, leaf.ToString(), "excel");
                report.getToolBar();
                report.getReportControls();
                report.Draw();
                return;
            }
            new FormDocumentList(leaf.ToString(), node.Key).Show();
        }


        /// <summary>
        /// Параметры вызова плагинов навигатора
        /// </summary>
        private object ResolveArgument(string arg, string pressedToolKey, string[] args)
        {
            // FORM gives the plugin this window, ARGS the argument array it passed in; any other
            // name resolves to null.
            switch (arg)
            {
                case "FORM":
                    return this;
                case "ARGS":
                    return args;
                default:
                    return null;
            }
        }

        #endregion
    }
}
