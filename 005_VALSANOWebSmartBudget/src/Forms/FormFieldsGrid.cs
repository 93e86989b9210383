/*
 * Base dialog with a grid whose visible columns and captions come from the schema field rows in
 * m_fields, plus Add, Delete, OK and Cancel buttons. A subclass fills m_fields, calls ShowFields
 * with its data source and wires the Add button itself; deleting a row and picking values from a
 * dictionary by double click are handled here. Grid columns are matched to fields by FIELD_DATA,
 * ignoring case. OK and Cancel only set DialogResult, leaving saving to the subclass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Окно строк таблицы документа, колонки которых описаны полями схемы (FIELD_DATA, TITLE, DICTIONARY,
    /// DICTIONARY_FIELDS_LIST, DICTIONARY_COLUMNS_LIST): сетка и кнопки "Добавить", "Удалить", "ОК", "Отмена";
    /// значения поля со справочником выбираются из него двойным щелчком по ячейке
    /// </summary>
    public class FormFieldsGrid : Form
    {
        #region Поля

        /// <summary>
        /// Поля схемы, показываемые колонками
        /// </summary>
        protected readonly List<DataRow> m_fields = new List<DataRow>();

        protected UltraGrid m_grid;
        protected Button m_add;
        protected Button m_delete;
        private Button m_ok;
        private Button m_cancel;

        #endregion

        /// <param name="text">заголовок окна</param>
        /// <param name="gridHeight">высота сетки</param>
        protected FormFieldsGrid(string text, int gridHeight)
        {
            InitializeComponent(text, gridHeight);
        }

        #region Обработчики

        private void m_grid_DoubleClickCell(object sender, DoubleClickCellEventArgs e)
        {
            DataRow field = FieldOf(e.Cell.Column.Key);
            // Cells of columns without a field or without a dictionary, and rows not bound to a
            // data item, are left alone.
            if (field == null || field.IsNull("DICTIONARY") || e.Cell.Row.ListObject == null)
                return;
            // DICTIONARY_FIELDS_LIST names the row columns that receive the picked values, in
            // order; DICTIONARY_COLUMNS_LIST names the dictionary columns to return.
            string[] columns = field["DICTIONARY_FIELDS_LIST"].ToString().Split(',');
            Dictionary dictionary = new Dictionary(field["DICTIONARY"].ToString());
            dictionary.FieldList = field["DICTIONARY_COLUMNS_LIST"].ToString().Split(',');
            if (!dictionary.GetDictionaryWithProgress())
                return;
            dictionary.MarkerEnabled = false;
            dictionary.Show();
            // Null Values means nothing was picked, so the row keeps its values.
            if (dictionary.Values == null)
                return;
            DataRow row = e.Cell.Row.ListObject.Row;
            // Values are paired by position, Values[i] going to columns[i], e.g. "CODE, NAME"
            // fills CODE and NAME after trimming; extra entries on either side are dropped and
            // names missing from the table are skipped.
            for (int i = 0; i < columns.Length && i < dictionary.Values.Length; i++)
            {
                if (row.Table.Columns.Contains(columns[i].Trim()))
                    e.Cell.Row.Cells[columns[i].Trim()].Value = dictionary.Values[i];
            }
        }

        private void m_delete_Click(object sender, EventArgs e)
        {
            // DataRow.Delete removes a newly added row at once and only marks others as deleted
            // until the owner saves or rejects the changes.
            if (m_grid.ActiveRow != null && m_grid.ActiveRow.ListObject != null)
                m_grid.ActiveRow.ListObject.Row.Delete();
        }

        #endregion

        #region Закрытые методы

        /// <summary>
        /// Показывает строки в сетке: видны только колонки полей схемы, с их заголовками
        /// </summary>
        protected void ShowFields(object dataSource)
        {
            // The data source is set first because the band's columns exist only after binding.
            m_grid.DataSource = dataSource;
            foreach (UltraGridColumn column in m_grid.DisplayLayout.Bands[0].Columns)
            {
                DataRow field = FieldOf(column.Key);
                // Every column without a matching field is hidden.
                column.Hidden = field == null;
                if (field != null)
                    column.Header.Caption = field["TITLE"].ToString();
            }
        }

        private DataRow FieldOf(string columnName)
        {
            // Null when no field matches; with duplicate names the first field wins.
            return m_fields.Find(f => string.Equals(f["FIELD_DATA"].ToString(), columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Buttons sit 8 pixels below the grid and the client height follows from gridHeight: with
        /// 200 the buttons are at y = 216 and the client area is 600 by 248.
        /// </summary>
        private void InitializeComponent(string text, int gridHeight)
        {
            m_grid = new UltraGrid();
            m_add = new Button();
            m_delete = new Button();
            m_ok = new Button();
            m_cancel = new Button();
            SuspendLayout();

            m_grid.SetBounds(8, 8, 584, gridHeight);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_grid.DoubleClickCell += m_grid_DoubleClickCell;

            int buttonsTop = gridHeight + 16;
            m_add.Text = "Добавить";
            m_add.SetBounds(8, buttonsTop, 84, 24);
            m_add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_delete.Text = "Удалить";
            m_delete.SetBounds(100, buttonsTop, 84, 24);
            m_delete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            m_delete.Click += m_delete_Click;
            m_ok.Text = "ОК";
            m_ok.SetBounds(416, buttonsTop, 84, 24);
            m_ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_ok.DialogResult = DialogResult.OK;
            m_cancel.Text = "Отмена";
            m_cancel.SetBounds(508, buttonsTop, 84, 24);
            m_cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_cancel.DialogResult = DialogResult.Cancel;

            Text = text;
            ClientSize = new Size(600, buttonsTop + 32);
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
