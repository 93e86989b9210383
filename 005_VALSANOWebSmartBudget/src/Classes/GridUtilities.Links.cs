/*
 * Gathers document links from the rows of a document-list grid, sets up that grid's columns from
 * the schema's list fields, and moves rows between two document grids. The link column is the
 * schema's CloseCode, and row marks are read through IsChecked and CheckColumn from the other part
 * of this class. Links are trimmed, empty ones are skipped, and the rest are joined with commas.
 * Moving rows writes straight into the destination DataTable and then raises OnChanged on both
 * grids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Операции над гридами, которым нужны список документов или сетки документа
    /// </summary>
    public static partial class GridUtilities
    {
        #region Линки строк списка

        /// <summary>
        /// Линки отмеченных строк списка через запятую ("" - ничего не отмечено)
        /// </summary>
        public static string GetSelectedLinks(DocumentList documentList, UltraGrid grid)
        {
            return JoinLinks(documentList, grid, true);
        }

        /// <summary>
        /// Линк активной строки списка (null - нет активной строки)
        /// </summary>
        public static string GetActiveLink(DocumentList documentList, UltraGrid grid)
        {
            if (documentList == null || grid == null || grid.ActiveRow == null)
                return null;
            string closeCode = documentList.Schema.CloseCode;
            // The active row may belong to a band without the link column, such as a child band,
            // and then there is no link to return.
            if (grid.ActiveRow.Cells.IndexOf(closeCode) < 0)
                return null;
            object value = grid.ActiveRow.Cells[closeCode].Value;
            return value == null || value == DBNull.Value ? null : value.ToString().Trim();
        }

        /// <summary>
        /// Линки всех строк списка через запятую
        /// </summary>
        public static string GetAllLinks(DocumentList documentList, UltraGrid grid)
        {
            return JoinLinks(documentList, grid, false);
        }

        #endregion

        #region Колонки списка

        /// <summary>
        /// Заголовки и видимость колонок всех полос грида по полям списка схемы:
        /// колонки без поля списка скрываются, колонка отметки остается флажком, который пользователь
        /// отмечает щелчком или пробелом (щелчок по остальным колонкам выделяет строку)
        /// </summary>
        public static void SetColumnSettings(DocumentList documentList, UltraGrid grid)
        {
            if (documentList == null || grid == null)
                return;
            DataTable viewFields = documentList.Schema.ViewFields;
            foreach (UltraGridBand band in grid.DisplayLayout.Bands)
            {
                foreach (UltraGridColumn column in band.Columns)
                {
                    // The mark column is handled before the schema lookup, so it stays visible as
                    // an editable checkbox even though it has no list field.
                    if (column.Key.Equals(CheckColumn, StringComparison.OrdinalIgnoreCase))
                    {
                        column.Header.Caption = "";
                        column.Hidden = false;
                        column.Style = ColumnStyle.CheckBox;
                        column.CellClickAction = CellClickAction.Edit;
                        continue;
                    }
                    // The column key goes into a DataTable.Select filter with single quotes
                    // doubled, so a key like O'NAME becomes 'O''NAME' and does not break the
                    // expression. Without list fields no column matches, and every column except
                    // the mark column is hidden.
                    DataRow[] viewRows = viewFields == null
                        ? new DataRow[0]
                        : viewFields.Select(string.Format("FIELD_DATA = '{0}'", column.Key.Replace("'", "''")));
                    column.Hidden = viewRows.Length == 0;
                    // When several list fields match, the TITLE of the first one becomes the
                    // caption.
                    if (viewRows.Length > 0)
                        column.Header.Caption = viewRows[0]["TITLE"].ToString();
                }
            }
        }

        #endregion

        #region Сетки документа

        /// <summary>
        /// Перенести отмеченные строки (или активную строку) одной сетки документа в другую:
        /// одноименные поля копируются, новая строка получает свой отрицательный линк
        /// </summary>
        public static void MoveCandidates(WGrid sourceGrid, WGrid destinationGrid)
        {
            if (sourceGrid == null || destinationGrid == null ||
                sourceGrid.DataSource == null || destinationGrid.DataSource == null)
            {
                ClientLogger.Error("Перенос строк: не заданы сетки или их данные");
                return;
            }
            List<DataRow> moved = new List<DataRow>();
            // Only rows of the top-level collection are checked for marks; rows in child bands are
            // not examined.
            foreach (UltraGridRow row in sourceGrid.ThisGrid.Rows)
            {
                if (IsChecked(row))
                    moved.Add(row.ListObject.Row);
            }
            // When no row is marked, the active row is moved instead, so a single row can be moved
            // without marking it.
            if (moved.Count == 0 && sourceGrid.ThisGrid.ActiveRow != null)
                moved.Add(sourceGrid.ThisGrid.ActiveRow.ListObject.Row);
            if (moved.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Не выбраны строки для переноса.", "Внимание",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            DataTable target = destinationGrid.DataSource;
            foreach (DataRow sourceRow in moved)
            {
                DataRow newRow = target.NewRow();
                foreach (DataColumn column in target.Columns)
                {
                    // Only columns present in both tables are copied; other destination columns
                    // keep their defaults.
                    if (sourceRow.Table.Columns.Contains(column.ColumnName))
                        newRow[column] = sourceRow[column.ColumnName];
                }
                if (target.Columns.Contains("link"))
                    newRow["link"] = GetNewLink(target);
                if (target.Columns.Contains(CheckColumn))
                    newRow[CheckColumn] = false;
                target.Rows.Add(newRow);
                // The source row is deleted only after its copy is added, so its values are still
                // readable while they are copied.
                sourceRow.Delete();
            }
            sourceGrid.OnChanged(sourceGrid, null);
            destinationGrid.OnChanged(destinationGrid, null);
        }

        #endregion

        #region Служебные методы

        private static string JoinLinks(DocumentList documentList, UltraGrid grid, bool checkedOnly)
        {
            if (documentList == null || grid == null)
                return "";
            string closeCode = documentList.Schema.CloseCode;
            List<string> links = new List<string>();
            // строки всех уровней: подчиненные строки дерева идут в обход за своими родителями
            List<UltraGridRow> rows = new List<UltraGridRow>(grid.Rows);
            // Iterating by index lets the list grow while it is walked; with top rows A and B and
            // A's child A1, the order is A, B, A1.
            for (int r = 0; r < rows.Count; r++)
            {
                UltraGridRow row = rows[r];
                for (int i = 0; i < row.ChildBands.Count; i++)
                    rows.AddRange(row.ChildBands[i].Rows);
                if (row.Cells.IndexOf(closeCode) < 0 || (checkedOnly && !IsChecked(row)))
                    continue;
                object value = row.Cells[closeCode].Value;
                if (!Misc.IsStringEmpty(value))
                    links.Add(value.ToString().Trim());
            }
            // For links 10, 12 and 15 the result is "10,12,15", and with no matching rows it is
            // "".
            return string.Join(",", links.ToArray());
        }

        /// <summary>
        /// Линк новой строки: на единицу меньше наименьшего линка таблицы и не больше -1
        /// </summary>
        private static int GetNewLink(DataTable table)
        {
            int minimal = 0;
            foreach (DataRow row in table.Rows)
            {
                int link;
                // RowState is checked first because reading a field of a deleted row throws. Rows
                // whose link does not parse as an integer are ignored.
                if (row.RowState != DataRowState.Deleted && int.TryParse(row["link"].ToString(), out link) && link < minimal)
                    minimal = link;
            }
            // Starting from 0 keeps the result at -1 or lower: links 5, -2 and -7 give -8, and a
            // table with only positive links gives -1.
            return minimal - 1;
        }

        #endregion
    }
}
