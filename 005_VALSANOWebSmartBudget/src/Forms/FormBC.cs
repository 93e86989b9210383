using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Бюджетная классификация (БК) строки документа: записи таблицы БК, связанные со строкой;
    /// первая запись переносится в строку документа. Уровни полей схемы БК показываются по маске
    /// (1 - первый, 2 - второй, 4 - третий)
    /// </summary>
    public class FormBC : Form
    {
        #region Поля

        private readonly Document m_document;
        private readonly int m_activeRowIndex;
        private readonly int m_mask;
        private readonly bool m_canInsert;
        private readonly bool m_hasGrid;
        private readonly BudgetClassificationSchema m_schema = new BudgetClassificationSchema();
        private BudgetClassification m_bc;

        /// <summary>
        /// Поля схемы БК показываемых уровней
        /// </summary>
        private readonly List<DataRow> m_fields = new List<DataRow>();

        private UltraGrid m_grid;
        private Button m_add;
        private Button m_delete;
        private Button m_ok;
        private Button m_cancel;

        #endregion

        /// <param name="document">документ</param>
        /// <param name="activeRowIndex">строка таблицы документа, к которой относится БК</param>
        /// <param name="mask">видимые уровни полей БК (1..7)</param>
        /// <param name="canInsert">можно ли добавлять и удалять записи БК</param>
        /// <param name="hasGrid">есть ли у документа строки (иначе БК относится к заголовку)</param>
        public FormBC(Document document, int activeRowIndex, int mask, bool canInsert, bool hasGrid)
        {
            m_document = document;
            m_activeRowIndex = activeRowIndex;
            m_mask = mask;
            m_canInsert = canInsert;
            m_hasGrid = hasGrid;
            InitializeComponent();
            Load += FormBC_Load;
            FormClosed += FormBC_FormClosed;
        }

        #region Обработчики

        private void FormBC_Load(object sender, EventArgs e)
        {
            ObjectManager manager = ObjectManager.PrepareManager(m_schema);
            if (manager != null)
            {
                m_schema.ManagerParams.ProgressMessage = "Получение схемы БК";
                manager.GetManagedWithProgress();
            }
            if (m_schema.Fields == null || m_schema.Fields.Tables.Count < 3)
            {
                MessageBox.Show("Не удалось получить схему БК", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            try
            {
                m_bc = new BudgetClassification(m_schema, m_document, m_activeRowIndex);
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка подготовки БК документа {0} (строка {1}, строки документа: {2})", m_document.Link, m_activeRowIndex, m_hasGrid), ex);
                MessageBox.Show("Документ не содержит таблицы БК", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            for (int level = 0; level < 3; level++)
            {
                if ((m_mask & (1 << level)) == 0)
                    continue;
                foreach (DataRow field in m_schema.Fields.Tables[level].Rows)
                    m_fields.Add(field);
            }
            m_grid.DataSource = m_bc.FilteredBindableView;
            foreach (UltraGridColumn column in m_grid.DisplayLayout.Bands[0].Columns)
            {
                DataRow field = FieldOf(column.Key);
                column.Hidden = field == null;
                if (field != null)
                    column.Header.Caption = field["TITLE"].ToString();
            }
            m_add.Enabled = m_delete.Enabled = m_canInsert;
            if (m_canInsert && m_bc.FilteredBindableView.Count == 0)
                m_bc.FilteredBindableView.AddNew().EndEdit();
        }

        private void FormBC_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (m_bc == null)
                return;
            m_grid.UpdateData();
            if (DialogResult == DialogResult.OK)
                m_bc.Save();
            else
                m_bc.Cancel();
        }

        private void m_grid_DoubleClickCell(object sender, DoubleClickCellEventArgs e)
        {
            DataRow field = FieldOf(e.Cell.Column.Key);
            if (field == null || field.IsNull("DICTIONARY") || e.Cell.Row.ListObject == null)
                return;
            string[] columns = field["DICTIONARY_FIELDS_LIST"].ToString().Split(',');
            Dictionary dictionary = new Dictionary(field["DICTIONARY"].ToString());
            dictionary.FieldList = field["DICTIONARY_COLUMNS_LIST"].ToString().Split(',');
            if (!dictionary.GetDictionaryWithProgress())
                return;
            dictionary.MarkerEnabled = false;
            dictionary.Show();
            if (dictionary.Values == null)
                return;
            DataRow row = e.Cell.Row.ListObject.Row;
            for (int i = 0; i < columns.Length && i < dictionary.Values.Length; i++)
            {
                string column = FieldColumn(columns[i].Trim());
                if (column != null)
                    row[column] = dictionary.Values[i];
            }
        }

        private void m_add_Click(object sender, EventArgs e)
        {
            m_bc.FilteredBindableView.AddNew().EndEdit();
        }

        private void m_delete_Click(object sender, EventArgs e)
        {
            if (m_grid.ActiveRow != null && m_grid.ActiveRow.ListObject != null)
                m_grid.ActiveRow.ListObject.Row.Delete();
        }

        #endregion

        #region Закрытые методы

        private DataRow FieldOf(string columnName)
        {
            return m_fields.Find(f => string.Equals(f["FIELD_DATA"].ToString(), columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Колонка таблицы БК с именем name без учета регистра; null - нет такой
        /// </summary>
        private string FieldColumn(string name)
        {
            foreach (DataColumn column in m_bc.BcTable.Columns)
            {
                if (string.Equals(column.ColumnName, name, StringComparison.OrdinalIgnoreCase))
                    return column.ColumnName;
            }
            return null;
        }

        private void InitializeComponent()
        {
            m_grid = new UltraGrid();
            m_add = new Button();
            m_delete = new Button();
            m_ok = new Button();
            m_cancel = new Button();
            SuspendLayout();

            m_grid.SetBounds(8, 8, 584, 200);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_grid.DoubleClickCell += m_grid_DoubleClickCell;

            m_add.Text = "Добавить";
            m_add.SetBounds(8, 216, 84, 24);
            m_add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_add.Click += m_add_Click;
            m_delete.Text = "Удалить";
            m_delete.SetBounds(100, 216, 84, 24);
            m_delete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_delete.Click += m_delete_Click;
            m_ok.Text = "ОК";
            m_ok.SetBounds(416, 216, 84, 24);
            m_ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_ok.DialogResult = DialogResult.OK;
            m_cancel.Text = "Отмена";
            m_cancel.SetBounds(508, 216, 84, 24);
            m_cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_cancel.DialogResult = DialogResult.Cancel;

            Text = "Бюджетная классификация";
            ClientSize = new Size(600, 248);
            Controls.AddRange(new Control[] { m_grid, m_add, m_delete, m_ok, m_cancel });
            AcceptButton = m_ok;
            CancelButton = m_cancel;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        #endregion
    }
}
