using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Win.UltraWinTree;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Дерево формы документа, построенное по таблице документа: узел - строка, ключ узла - поле
    /// FieldSort, родитель - строка, ключ которой равен полю FieldLinkSelf, подпись - поле FieldData.
    /// Узлы, для которых в таблице событий (атрибут EventTable) есть строки, выделяются цветом.
    /// Контекстное меню дерева - панель инструментов с кодом элемента.
    /// </summary>
    public class WTree : ControlTemplate
    {
        #region Поля

        private readonly UltraTree m_tree;
        private DataTable m_dataSource;
        private DataTable m_events;
        private string m_fieldSort;
        private string m_fieldLinkSelf;
        private string m_eventsFieldSort;

        /// <summary>
        /// Строки таблицы, показанные узлами дерева
        /// </summary>
        private readonly List<DataRow> m_nodeRows = new List<DataRow>();

        /// <summary>
        /// Цвет узлов, имеющих события
        /// </summary>
        private static readonly Color EventNodeColor = Color.Blue;

        /// <summary>
        /// Загруженная панель инструментов контекстного меню
        /// </summary>
        private ToolBarManager m_menuManager;

        #endregion

        #region Свойства

        /// <summary>
        /// Таблица узлов дерева
        /// </summary>
        public DataTable DataSource
        {
            get { return m_dataSource; }
            set { m_dataSource = value; }
        }

        /// <summary>
        /// Ключевое поле узла
        /// </summary>
        public string FieldSort
        {
            get { return m_fieldSort; }
            set { m_fieldSort = value; }
        }

        /// <summary>
        /// Поле ссылки на родительский узел
        /// </summary>
        public string FieldLinkSelf
        {
            get { return m_fieldLinkSelf; }
            set { m_fieldLinkSelf = value; }
        }

        /// <summary>
        /// Имя таблицы событий, которыми "закрашиваются" узлы
        /// </summary>
        public string EventTable
        {
            get { return AttributesDictionary.ContainsKey("EventTable") ? AttributesDictionary["EventTable"].Trim('"', ' ') : string.Empty; }
        }

        /// <summary>
        /// Поле таблицы событий с ключом узла
        /// </summary>
        public string EventsFieldSort
        {
            get { return m_eventsFieldSort; }
            set { m_eventsFieldSort = value; }
        }

        /// <summary>
        /// Таблица событий
        /// </summary>
        public DataTable Events
        {
            get { return m_events; }
            set { m_events = value; }
        }

        #endregion

        #region Конструкторы

        /// <summary>
        /// Создает дерево по строке описания элемента
        /// </summary>
        public WTree(DataRow dataRow) : base(dataRow)
        {
            m_tree = new UltraTree();
            m_tree.HideSelection = false;
            m_control = m_tree;
            Initialized += AfterInit;
        }

        #endregion

        #region Инициализация и обработчики

        private void AfterInit(object sender, EventArgs args)
        {
            // Узлы правятся командами EditControl, которые требуют разрешения вставки
            m_tree.Override.AllowPaste = DefaultableBoolean.True;
            SetHandlers(true);
        }

        protected override void SetHandlers(bool state)
        {
            if (state)
            {
                m_tree.AfterSelect += Tree_AfterSelect;
                m_tree.AfterLabelEdit += Tree_AfterLabelEdit;
                m_tree.AfterCut += Tree_NodesChanged;
                m_tree.AfterPaste += Tree_NodesChanged;
                m_tree.AfterDelete += Tree_NodesChanged;
            }
            else
            {
                m_tree.AfterSelect -= Tree_AfterSelect;
                m_tree.AfterLabelEdit -= Tree_AfterLabelEdit;
                m_tree.AfterCut -= Tree_NodesChanged;
                m_tree.AfterPaste -= Tree_NodesChanged;
                m_tree.AfterDelete -= Tree_NodesChanged;
            }
        }

        private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Новый узел (EditControl "new") выделяется сразу после добавления и получает здесь свою строку
            if (e.Node != null && !(e.Node.Tag is DataRow))
                SaveNodes();
            OnChanged(this, e.Node == null ? null : e.Node.Tag);
        }

        /// <summary>
        /// Новая подпись узла записывается в поле подписи его строки
        /// </summary>
        private void Tree_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            DataRow row = e.Node.Tag as DataRow;
            if (e.Label == null || row == null || !row.Table.Columns.Contains(FieldData))
                return;
            row[FieldData] = e.Label;
            OnChanged(this, row);
        }

        /// <summary>
        /// Узлы вырезаны, вставлены или удалены: таблица приводится к дереву
        /// </summary>
        private void Tree_NodesChanged(object sender, EventArgs e)
        {
            SaveNodes();
            OnChanged(this, null);
        }

        #endregion

        #region Построение дерева

        /// <summary>
        /// Построить узлы дерева по таблице узлов
        /// </summary>
        public void DataBind()
        {
            m_tree.BeginUpdate();
            try
            {
                ((TreeView)m_tree).Nodes.Clear();
                if (m_dataSource == null || Misc.IsStringEmpty(m_fieldSort) || !m_dataSource.Columns.Contains(m_fieldSort))
                {
                    ClientLogger.Error(string.Format("Дерево {0}: не заданы таблица или ключевое поле узлов", ObjCode));
                    return;
                }

                Dictionary<string, UltraTreeNode> nodes = new Dictionary<string, UltraTreeNode>();
                List<DataRow> rows = new List<DataRow>();
                foreach (DataRow row in m_dataSource.Select("", m_fieldSort))
                {
                    string key = row[m_fieldSort].ToString().Trim();
                    if (nodes.ContainsKey(key))
                        continue;
                    string text = m_dataSource.Columns.Contains(FieldData) ? row[FieldData].ToString() : key;
                    UltraTreeNode node = new UltraTreeNode(key, text);
                    node.Tag = row;
                    nodes.Add(key, node);
                    rows.Add(row);
                }
                m_nodeRows.Clear();
                m_nodeRows.AddRange(rows);

                bool hasParentField = !Misc.IsStringEmpty(m_fieldLinkSelf) && m_dataSource.Columns.Contains(m_fieldLinkSelf);
                foreach (DataRow row in rows)
                {
                    UltraTreeNode node = nodes[row[m_fieldSort].ToString().Trim()];
                    UltraTreeNode parent;
                    if (hasParentField && nodes.TryGetValue(row[m_fieldLinkSelf].ToString().Trim(), out parent) && parent != node)
                        parent.Nodes.Add(node);
                    else
                        m_tree.Nodes.Add(node);
                }

                PaintEventNodes(nodes);
                m_tree.ExpandAll();
            }
            finally
            {
                m_tree.EndUpdate();
            }
        }

        /// <summary>
        /// Выделить цветом узлы, для которых есть строки в таблице событий
        /// </summary>
        private void PaintEventNodes(Dictionary<string, UltraTreeNode> nodes)
        {
            if (m_events == null || Misc.IsStringEmpty(m_eventsFieldSort) || !m_events.Columns.Contains(m_eventsFieldSort))
                return;
            foreach (DataRow row in m_events.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                UltraTreeNode node;
                if (nodes.TryGetValue(row[m_eventsFieldSort].ToString().Trim(), out node))
                    node.ForeColor = EventNodeColor;
            }
        }

        #endregion

        #region Запись узлов в таблицу

        /// <summary>
        /// Перенести узлы дерева в таблицу узлов: у каждого узла своя строка (новому или вставленному узлу
        /// создается новая), поле родителя - ключ строки родительского узла; строки узлов, которых в дереве
        /// больше нет, удаляются
        /// </summary>
        private void SaveNodes()
        {
            if (m_dataSource == null || Misc.IsStringEmpty(m_fieldSort) || !m_dataSource.Columns.Contains(m_fieldSort))
                return;
            List<DataRow> live = new List<DataRow>();
            SaveNodes(((TreeView)m_tree).Nodes, null, live);
            foreach (DataRow row in m_nodeRows)
            {
                if (!live.Contains(row) && row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                    row.Delete();
            }
            m_nodeRows.Clear();
            m_nodeRows.AddRange(live);
        }

        private void SaveNodes(TreeNodeCollection nodes, DataRow parentRow, List<DataRow> live)
        {
            foreach (TreeNode treeNode in nodes)
            {
                DataRow row = treeNode.Tag as DataRow;
                // узел без строки, узел удаленной строки или вторая копия узла получает новую строку
                if (row == null || row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached || live.Contains(row))
                {
                    row = NewNodeRow(treeNode, row);
                    treeNode.Tag = row;
                    treeNode.Name = row[m_fieldSort].ToString().Trim();
                }
                if (!Misc.IsStringEmpty(m_fieldLinkSelf) && m_dataSource.Columns.Contains(m_fieldLinkSelf))
                {
                    object parentKey = parentRow == null ? DBNull.Value : parentRow[m_fieldSort];
                    if (!Equals(row[m_fieldLinkSelf], parentKey))
                        row[m_fieldLinkSelf] = parentKey;
                }
                live.Add(row);
                SaveNodes(treeNode.Nodes, row, live);
            }
        }

        /// <summary>
        /// Новая строка узла: значения строки-образца (кроме ключа), подпись узла, отрицательный ключ,
        /// если таблица документа не дала ключа сама
        /// </summary>
        private DataRow NewNodeRow(TreeNode node, DataRow source)
        {
            DataRow row = m_dataSource.NewRow();
            DataRowVersion version = source != null && source.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
            if (source != null && source.HasVersion(version))
            {
                foreach (DataColumn column in m_dataSource.Columns)
                {
                    if (column.ColumnName != m_fieldSort && !column.ReadOnly)
                        row[column] = source[column, version];
                }
            }
            if (row.IsNull(m_fieldSort))
            {
                long key = 0;
                foreach (DataRow other in m_dataSource.Rows)
                {
                    long value;
                    if (other.RowState != DataRowState.Deleted && Int64.TryParse(other[m_fieldSort].ToString(), out value) && value < key)
                        key = value;
                }
                row[m_fieldSort] = key - 1;
            }
            if (m_dataSource.Columns.Contains(FieldData))
                row[FieldData] = node.Text;
            m_dataSource.Rows.Add(row);
            return row;
        }

        #endregion

        #region Контекстное меню

        /// <summary>
        /// Загрузить панель инструментов контекстного меню (выполняется в фоновом потоке)
        /// </summary>
        public void SetContextMenu()
        {
            ToolBarManager manager = ToolBarManager.PrepareToolBarManager(ObjCode, false, "");
            ObjectManager loader = ObjectManager.PrepareManager(manager);
            if (loader == null || loader.GetManagedObject() == null)
            {
                ClientLogger.Debug(string.Format("Контекстное меню дерева {0} не загружено", ObjCode));
                m_menuManager = null;
                return;
            }
            m_menuManager = manager;
        }

        /// <summary>
        /// Построить контекстное меню по загруженной панели инструментов (null - меню нет)
        /// </summary>
        public UltraToolbarsManager BuildContextMenu()
        {
            return m_menuManager == null ? null : m_menuManager.BuildContextMenu(this);
        }

        #endregion
    }
}
