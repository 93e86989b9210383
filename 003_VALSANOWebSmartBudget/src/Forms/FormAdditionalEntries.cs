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
    /// Дополнительные проводки документа: строки таблицы документа, описанной схемой
    /// DOCUMENTS_EXTRA_ATTR_EDIT (поля строк и колонок); значения полей со справочником выбираются из него
    /// </summary>
    public class FormAdditionalEntries : Form
    {
        #region Поля

        private readonly Document m_document;
        private readonly AddtitionalEntriesShema m_schema = new AddtitionalEntriesShema();

        /// <summary>
        /// Поля схемы, показываемые колонками: строки поля, затем колонки
        /// </summary>
        private readonly List<DataRow> m_fields = new List<DataRow>();
        private DataTable m_table;
        private DataTable m_snapshot;

        private UltraGrid m_grid;
        private Button m_add;
        private Button m_delete;
        private Button m_ok;
        private Button m_cancel;

        #endregion

        /// <param name="document">документ, проводки которого редактируются</param>
        public FormAdditionalEntries(Document document)
        {
            m_document = document;
            InitializeComponent();
            Load += FormAdditionalEntries_Load;
            FormClosed += FormAdditionalEntries_FormClosed;
        }

        #region Обработчики

        private void FormAdditionalEntries_Load(object sender, EventArgs e)
        {
            ObjectManager manager = ObjectManager.PrepareManager(m_schema);
            if (manager != null)
            {
                m_schema.ManagerParams.ProgressMessage = "Получение схемы дополнительных проводок";
                manager.GetManagedWithProgress();
            }
            if (m_schema.ColumnsFields == null || m_schema.ColumnsFields.Rows.Count == 0)
            {
                MessageBox.Show("Не удалось получить схему дополнительных проводок", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            string alias = m_schema.ColumnsFields.Rows[0]["FIELD_ALIAS"].ToString();
            m_table = m_document.Data.Values.Tables[alias];
            if (m_table == null)
            {
                ClientLogger.Error(string.Format("В документе {0} нет таблицы {1}", m_document.Schema.ObjectProperties.Code, alias));
                MessageBox.Show("Документ не содержит дополнительных проводок", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            m_snapshot = m_table.Copy();

            if (m_schema.RowsFields != null)
                m_fields.AddRange(Visible(m_schema.RowsFields));
            m_fields.AddRange(Visible(m_schema.ColumnsFields));

            m_grid.DataSource = m_table;
            foreach (UltraGridColumn column in m_grid.DisplayLayout.Bands[0].Columns)
            {
                DataRow field = FieldOf(column.Key);
                column.Hidden = field == null;
                if (field != null)
                    column.Header.Caption = field["TITLE"].ToString();
            }
        }

        private void FormAdditionalEntries_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (DialogResult == DialogResult.OK || m_snapshot == null)
                return;
            m_table.Clear();
            foreach (DataRow row in m_snapshot.Rows)
                m_table.ImportRow(row);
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
                if (m_table.Columns.Contains(columns[i].Trim()))
                    row[columns[i].Trim()] = dictionary.Values[i];
            }
        }

        private void m_add_Click(object sender, EventArgs e)
        {
            DataRow row = m_table.NewRow();
            if (m_document.Data.Relations.Contains(m_table.TableName))
            {
                Relation relation = m_document.Data.Relations[m_table.TableName];
                if (!relation.IsEmpty && m_table.Columns.Contains(relation.ChildField))
                    row[relation.ChildField] = m_document.Link;
            }
            m_table.Rows.Add(row);
        }

        private void m_delete_Click(object sender, EventArgs e)
        {
            if (m_grid.ActiveRow != null && m_grid.ActiveRow.ListObject != null)
                m_grid.ActiveRow.ListObject.Row.Delete();
        }

        #endregion

        #region Закрытые методы

        private static IEnumerable<DataRow> Visible(DataTable fields)
        {
            foreach (DataRow field in fields.Rows)
            {
                if (field["visible"].ToString() != "0")
                    yield return field;
            }
        }

        private DataRow FieldOf(string columnName)
        {
            return m_fields.Find(f => string.Equals(f["FIELD_DATA"].ToString(), columnName, StringComparison.OrdinalIgnoreCase));
        }

        private void InitializeComponent()
        {
            m_grid = new UltraGrid();
            m_add = new Button();
            m_delete = new Button();
            m_ok = new Button();
            m_cancel = new Button();
            SuspendLayout();

            m_grid.SetBounds(8, 8, 584, 240);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_grid.DoubleClickCell += m_grid_DoubleClickCell;

            m_add.Text = "Добавить";
            m_add.SetBounds(8, 256, 84, 24);
            m_add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_add.Click += m_add_Click;
            m_delete.Text = "Удалить";
            m_delete.SetBounds(100, 256, 84, 24);
            m_delete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_delete.Click += m_delete_Click;
            m_ok.Text = "ОК";
            m_ok.SetBounds(416, 256, 84, 24);
            m_ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_ok.DialogResult = DialogResult.OK;
            m_cancel.Text = "Отмена";
            m_cancel.SetBounds(508, 256, 84, 24);
            m_cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_cancel.DialogResult = DialogResult.Cancel;

            Text = "Дополнительные проводки";
            ClientSize = new Size(600, 288);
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
