/*
 * Lists the basis documents of a saved document, optionally limited to one basis schema, and opens
 * the chosen one for viewing. Load runs a stored procedure with the document link and the schema
 * id and binds its first table to the grid. Open, from the button or a double-clicked row, passes
 * the active row's object code and link to FormEdit.ShowDocument.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Документы-основания документа; выбранное основание открывается на просмотр
    /// </summary>
    public class FormBasis : Form
    {
        #region Поля

        private readonly Document m_document;
        private readonly int m_docSchemaId;

        private UltraGrid m_grid;
        private Button m_open;
        private Button m_close;

        #endregion

        /// <param name="document">документ, основания которого показываются</param>
        /// <param name="docSchemaId">идентификатор схемы основания, -1 - все основания документа</param>
        public FormBasis(Document document, int docSchemaId)
        {
            m_document = document;
            m_docSchemaId = docSchemaId;
            InitializeComponent();
            Load += FormBasis_Load;
        }

        #region Обработчики

        private void FormBasis_Load(object sender, EventArgs e)
        {
            int link;
            // A link that is not a positive integer means the document has not been saved on the
            // server. The form then stays open with an empty grid and Open disabled.
            if (!int.TryParse(m_document.Link, out link) || link <= 0)
            {
                MessageBox.Show("Основания есть только у документов, сохраненных на сервере", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ServerResult result = CommonUtils.GetDataSet(SmartClientSettings.ConnectionString,
                string.Format(CultureInfo.InvariantCulture, "exec GET_DOC_BASIS @nLink = {0}, @nSchema = {1}", link, m_docSchemaId));
            if (CommonUtils.ShowErrMsg(result, "Ошибка получения оснований документа. "))
                return;
            DataTable basis = (((ServerQueryResult)result).Data as DataSet).Tables[0];
            m_grid.DataSource = basis;
            // Pairs of column key and caption, read two at a time. A null caption hides the
            // column, which keeps its key as the caption. Every key listed here is looked up in
            // the procedure's result.
            string[] captions = { "OBJ_CODE", null, "NAME", "Документ", "link", null, "number", "Номер", "DATE", "Дата", "SUMMA", "Сумма" };
            for (int i = 0; i < captions.Length; i += 2)
            {
                UltraGridColumn column = m_grid.DisplayLayout.Bands[0].Columns[captions[i]];
                column.Hidden = captions[i + 1] == null;
                column.Header.Caption = captions[i + 1] ?? column.Key;
            }
            // Open is enabled only when at least one basis row was returned.
            m_open.Enabled = basis.Rows.Count > 0;
            if (basis.Rows.Count == 0)
                MessageBox.Show("Основания документа не найдены", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void m_open_Click(object sender, EventArgs e)
        {
            UltraGridRow row = m_grid.ActiveRow;
            // Without an active row, for example in an empty grid, nothing opens.
            if (row == null)
                return;
            FormEdit.ShowDocument(row.Cells["OBJ_CODE"].Value.ToString(), row.Cells["link"].Value.ToString());
        }

        #endregion

        private void InitializeComponent()
        {
            m_grid = new UltraGrid();
            m_open = new Button();
            m_close = new Button();
            SuspendLayout();

            m_grid.SetBounds(8, 8, 584, 240);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_grid.DoubleClickRow += (s, e) => m_open_Click(s, e);

            m_open.Text = "Открыть";
            m_open.SetBounds(416, 256, 84, 24);
            m_open.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_open.Enabled = false;
            m_open.Click += m_open_Click;
            m_close.Text = "Закрыть";
            m_close.SetBounds(508, 256, 84, 24);
            m_close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_close.DialogResult = DialogResult.Cancel;

            Text = "Основания документа";
            ClientSize = new Size(600, 288);
            Controls.AddRange(new Control[] { m_grid, m_open, m_close });
            CancelButton = m_close;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
        }
    }
}
