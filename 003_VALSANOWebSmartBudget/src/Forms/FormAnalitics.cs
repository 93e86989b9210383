/*
 * Shows the analytic signs of one or more selected documents and saves only the signs whose value
 * the user changed. Load asks AnaliticSigns for the values. FillSigns folds them into one row per
 * sign and records each shown value in m_loaded. Save compares the grid against m_loaded and sends
 * the changed code/value pairs with all selected links in one call. An unchanged grid closes with
 * Cancel rather than Yes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Простановка аналитических признаков выбранным документам вручную.
    /// Закрывается с DialogResult.Yes, когда признаки сохранены на сервере.
    /// </summary>
    public class FormAnalitics : Form
    {
        #region Поля

        private const string COL_CODE = "sign_code";
        private const string COL_NAME = "name";
        private const string COL_VALUE = "value";

        private readonly string m_docCode;
        private readonly string[] m_links;

        /// <summary>
        /// Признаки документа: код, наименование, значение (общее для всех выбранных документов)
        /// </summary>
        private readonly DataTable m_signs = new DataTable("signs");

        /// <summary>
        /// Значения признаков при загрузке, для отбора измененных
        /// </summary>
        private readonly Dictionary<string, string> m_loaded = new Dictionary<string, string>();

        private UltraGrid m_grid;
        private Button m_save;
        private Button m_cancel;

        #endregion

        #region Конструктор

        /// <param name="docSchemaCode">код схемы документа</param>
        /// <param name="links">ссылки выбранных документов</param>
        public FormAnalitics(string docSchemaCode, string[] links)
        {
            m_docCode = docSchemaCode;
            m_links = links;
            InitializeComponent();
            Load += FormAnalitics_Load;
        }

        #endregion

        #region Обработчики

        private void FormAnalitics_Load(object sender, EventArgs e)
        {
            // On a load error the form is closed with Cancel before any row is added.
            ServerResult result = AnaliticSigns.LoadSigns(m_docCode, m_links);
            if (CommonUtils.ShowErrMsg(result, "Ошибка получения аналитических признаков. "))
            {
                DialogResult = DialogResult.Cancel;
                return;
            }
            FillSigns(((ServerQueryResult)result).Data as DataSet);
        }

        private void m_save_Click(object sender, EventArgs e)
        {
            // Commits a cell still in edit mode to m_signs; otherwise the last typed value would
            // be missed.
            m_grid.UpdateData();
            List<string[]> checks = new List<string[]>();
            foreach (DataRow row in m_signs.Rows)
            {
                string code = row[COL_CODE].ToString();
                // Values are trimmed and nulls treated as empty before comparing. So a cell
                // holding only spaces matches an empty loaded value.
                string value = row.IsNull(COL_VALUE) ? "" : row[COL_VALUE].ToString().Trim();
                // The key always exists, because m_loaded and m_signs are filled from the same
                // sign rows in FillSigns.
                if (m_loaded[code] != value)
                    checks.Add(new string[] { code, value });
            }
            if (checks.Count == 0)
            {
                DialogResult = DialogResult.Cancel;
                return;
            }

            ServerResult result = AnaliticSigns.SaveSigns(m_docCode, m_links, checks.ToArray());
            if (CommonUtils.ShowErrMsg(result, "Ошибка сохранения аналитических признаков. "))
                return;
            // Yes, not OK, tells the caller that the signs were saved on the server; a save error
            // keeps the form open.
            DialogResult = DialogResult.Yes;
        }

        #endregion

        #region Закрытые методы

        /// <summary>
        /// Строка на каждый признак документа; значение показывается, если оно одно у всех выбранных документов
        /// </summary>
        private void FillSigns(DataSet data)
        {
            m_signs.Rows.Clear();
            m_loaded.Clear();
            // With fewer than two tables there is nothing to show, and the grid stays empty.
            if (data == null || data.Tables.Count < 2)
                return;

            // Table 0 holds value rows matched by sign_code; table 1 lists the sign types with
            // sign_code and name.
            DataTable values = data.Tables[0];
            foreach (DataRow type in data.Tables[1].Rows)
            {
                string code = type[COL_CODE].ToString();
                string common = null;
                int count = 0;
                foreach (DataRow value in values.Rows)
                {
                    if (value[COL_CODE].ToString() != code)
                        continue;
                    count++;
                    string text = value[COL_VALUE].ToString();
                    // Keeps the text while every value so far matches it and switches to empty on
                    // the first mismatch. Empty then sticks, since it equals only an empty text.
                    // Example with three links: A, A, A gives A; A, B, A gives empty.
                    common = common == null || common == text ? text : "";
                }
                // A sign missing on some document is also shown empty. With two links and a single
                // value row, count is 1, so the value is blanked.
                if (count != m_links.Length)
                    common = "";
                m_loaded[code] = common ?? "";
                m_signs.Rows.Add(code, type[COL_NAME], m_loaded[code]);
            }
            // Marks the rows unchanged so the grid starts from the loaded state.
            m_signs.AcceptChanges();
        }

        /// <summary>
        /// Table columns are created before the grid is bound, so the band columns exist when
        /// hiding, captions and width are set. The code column is read-only and hidden, the name is
        /// read-only, and only the value is editable.
        /// </summary>
        private void InitializeComponent()
        {
            m_signs.Columns.Add(COL_CODE, typeof(string)).ReadOnly = true;
            m_signs.Columns.Add(COL_NAME, typeof(string)).ReadOnly = true;
            m_signs.Columns.Add(COL_VALUE, typeof(string));

            m_grid = new UltraGrid();
            m_save = new Button();
            m_cancel = new Button();
            SuspendLayout();

            m_grid.SetBounds(8, 8, 464, 240);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_grid.DataSource = m_signs;
            m_grid.DisplayLayout.Bands[0].Columns[COL_CODE].Hidden = true;
            m_grid.DisplayLayout.Bands[0].Columns[COL_NAME].Header.Caption = "Признак";
            m_grid.DisplayLayout.Bands[0].Columns[COL_NAME].Width = 280;
            m_grid.DisplayLayout.Bands[0].Columns[COL_VALUE].Header.Caption = "Значение";

            m_save.Text = "Сохранить";
            m_save.SetBounds(296, 256, 84, 24);
            m_save.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_save.Click += m_save_Click;

            m_cancel.Text = "Отмена";
            m_cancel.SetBounds(388, 256, 84, 24);
            m_cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_cancel.DialogResult = DialogResult.Cancel;

            Text = "Аналитические признаки";
            ClientSize = new Size(480, 288);
            Controls.Add(m_grid);
            Controls.Add(m_save);
            Controls.Add(m_cancel);
            AcceptButton = m_save;
            CancelButton = m_cancel;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        #endregion
    }
}
