/*
 * Manages the row marks of list grids, which are kept in the CHECKED column, finds rows by their
 * link values, and controls the expansion indicators of tree rows. Marks are set on grid cells and
 * then pushed to the bound data with UpdateData. All reading of marks goes through IsChecked, so
 * bool, "1" and "true" values are treated alike. Whole-grid operations recurse into every child
 * band, while range operations work only on top-level rows by index and need the active row to be
 * a top-level row. A missing grid is logged or answered with a message box instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Служебные операции над гридами списков: отметки строк, поиск строк по линкам, раскрытие
    /// </summary>
    public static partial class GridUtilities
    {
        #region Константы

        /// <summary>
        /// Колонка отметки строки
        /// </summary>
        public const string CheckColumn = "CHECKED";

        #endregion

        #region Отметки строк

        /// <summary>
        /// Отметить или снять отметку со всех строк грида (с подчиненными)
        /// </summary>
        public static void SetAllChecks(UltraGrid grid, bool state)
        {
            if (grid == null)
            {
                ClientLogger.Error("Отметка строк: не передан грид");
                return;
            }
            // UpdateData is called once, after every cell has been set, so all changes are
            // committed to the bound data together.
            SetChecks(grid.Rows, state);
            grid.UpdateData();
        }

        /// <summary>
        /// Обратить отметки всех строк грида (с подчиненными)
        /// </summary>
        public static void InverseSelection(UltraGrid grid)
        {
            if (grid == null)
            {
                ClientLogger.Error("Обращение отметок: не передан грид");
                return;
            }
            // Each row is toggled from what IsChecked reads, so an empty or unrecognised mark
            // value becomes true.
            InverseChecks(grid.Rows);
            grid.UpdateData();
        }

        /// <summary>
        /// Отметить строки от первой до текущей включительно
        /// </summary>
        public static void CheckFromStartTillCurrent(UltraGrid grid)
        {
            UltraGridRow current = GetCurrentTopRow(grid);
            if (current == null)
                return;
            // When the active top-level row has index 3, rows 0 through 3 are marked.
            CheckRange(grid, 0, current.Index);
        }

        /// <summary>
        /// Отметить строки от текущей до последней включительно
        /// </summary>
        public static void CheckFromCurrenttTillEnd(UltraGrid grid)
        {
            UltraGridRow current = GetCurrentTopRow(grid);
            if (current == null)
                return;
            // With 10 top-level rows and the active row at index 6, rows 6 through 9 are marked.
            CheckRange(grid, current.Index, grid.Rows.Count - 1);
        }

        /// <summary>
        /// Отметить строки между первой и последней отмеченными
        /// </summary>
        public static void CheckBeetweenSelected(UltraGrid grid)
        {
            if (grid == null)
                return;
            int first = -1;
            int last = -1;
            // Only top-level rows are scanned; first keeps the lowest marked index and last the
            // highest, so marks at 2 and 7 fill rows 2 to 7.
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                if (IsChecked(grid.Rows[i]))
                {
                    if (first < 0)
                        first = i;
                    last = i;
                }
            }
            if (first < 0)
            {
                System.Windows.Forms.MessageBox.Show("Не отмечено ни одной строки.", "Внимание",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            CheckRange(grid, first, last);
        }

        /// <summary>
        /// Отмечена ли строка
        /// </summary>
        public static bool IsChecked(UltraGridRow row)
        {
            if (row == null || row.Cells.IndexOf(CheckColumn) < 0)
                return false;
            object value = row.Cells[CheckColumn].Value;
            // A missing column, null and DBNull all count as unmarked.
            if (value == null || value == DBNull.Value)
                return false;
            if (value is bool)
                return (bool)value;
            // Other values are compared as trimmed text: "1" and "TRUE" mark the row, while "0",
            // "yes" or "-1" do not.
            string text = value.ToString().Trim();
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Поиск строк по линкам

        /// <summary>
        /// Строки грида (с подчиненными), значение ключевой колонки которых есть среди линков
        /// </summary>
        public static UltraGridRow[] GetRowsByLinks(UltraGrid grid, string closeCode, string[] links)
        {
            List<UltraGridRow> result = new List<UltraGridRow>();
            // An empty array is returned instead of null, so callers can loop over the result
            // without checking it.
            if (grid == null || Misc.IsStringEmpty(closeCode) || links == null)
                return result.ToArray();
            CollectRowsByLinks(grid.Rows, closeCode, links, result);
            return result.ToArray();
        }

        /// <summary>
        /// Заблокировать строки с указанными линками: снять отметку и показать серым
        /// </summary>
        public static void BlockRowsByLinks(UltraGrid grid, string closeCode, string[] links)
        {
            foreach (UltraGridRow row in GetRowsByLinks(grid, closeCode, links))
            {
                // Rows without the mark column are only shown in gray.
                if (row.Cells.IndexOf(CheckColumn) >= 0)
                    row.Cells[CheckColumn].Value = false;
                row.Appearance.ForeColor = SystemColors.GrayText;
            }
        }

        #endregion

        #region Раскрытие строк

        /// <summary>
        /// Раскрыть строку, чтобы были видны ее подчиненные строки
        /// </summary>
        public static void ExpandRow(UltraGridRow row)
        {
            if (row != null)
                row.Expanded = true;
        }

        /// <summary>
        /// Убрать значок раскрытия у строк (и их подчиненных), не имеющих подчиненных строк
        /// </summary>
        public static void SetNoExpandRow(UltraGridRow row)
        {
            if (row == null)
                return;
            // A row without children gets no indicator at all. Rows with children get the default
            // indicator, and their child rows are processed the same way at every level.
            if (!row.HasChild())
            {
                row.ExpansionIndicator = ShowExpansionIndicator.Never;
                return;
            }
            row.ExpansionIndicator = ShowExpansionIndicator.Default;
            for (int i = 0; i < row.ChildBands.Count; i++)
            {
                foreach (UltraGridRow childRow in row.ChildBands[i].Rows)
                    SetNoExpandRow(childRow);
            }
        }

        /// <summary>
        /// Русские надписи грида. Надписи гридов клиента уже русские, переводить нечего.
        /// </summary>
        public static void LocalizeUltraGridStrings()
        {
        }

        #endregion

        #region Служебные методы

        private static void SetChecks(RowsCollection rows, bool state)
        {
            foreach (UltraGridRow row in rows)
            {
                if (row.Cells.IndexOf(CheckColumn) >= 0)
                    row.Cells[CheckColumn].Value = state;
                // Child bands are handled after the row itself, so the mark reaches every level of
                // the tree.
                for (int i = 0; i < row.ChildBands.Count; i++)
                    SetChecks(row.ChildBands[i].Rows, state);
            }
        }

        private static void InverseChecks(RowsCollection rows)
        {
            foreach (UltraGridRow row in rows)
            {
                if (row.Cells.IndexOf(CheckColumn) >= 0)
                    row.Cells[CheckColumn].Value = !IsChecked(row);
                for (int i = 0; i < row.ChildBands.Count; i++)
                    InverseChecks(row.ChildBands[i].Rows);
            }
        }

        /// <summary>
        /// Отметить строки верхнего уровня с номерами от first до last включительно
        /// </summary>
        private static void CheckRange(UltraGrid grid, int first, int last)
        {
            // Both bounds are inclusive and are indexes into the top-level rows; hidden rows in
            // the range are left unmarked.
            for (int i = first; i <= last; i++)
            {
                UltraGridRow row = grid.Rows[i];
                if (!row.Hidden && row.Cells.IndexOf(CheckColumn) >= 0)
                    row.Cells[CheckColumn].Value = true;
            }
            grid.UpdateData();
        }

        /// <summary>
        /// Активная строка верхнего уровня грида
        /// </summary>
        private static UltraGridRow GetCurrentTopRow(UltraGrid grid)
        {
            // The active row must belong to the top-level collection, because its Index is later
            // used against grid.Rows. A row in a child band gives the message and returns null.
            if (grid == null || grid.ActiveRow == null || grid.ActiveRow.ParentCollection != grid.Rows)
            {
                System.Windows.Forms.MessageBox.Show("Не выбрана текущая строка списка.", "Внимание",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return null;
            }
            return grid.ActiveRow;
        }

        private static void CollectRowsByLinks(RowsCollection rows, string closeCode, string[] links, List<UltraGridRow> result)
        {
            foreach (UltraGridRow row in rows)
            {
                if (row.Cells.IndexOf(closeCode) >= 0)
                {
                    object value = row.Cells[closeCode].Value;
                    // The trimmed cell text must equal one of the links exactly, including case.
                    if (value != null && Array.IndexOf(links, value.ToString().Trim()) >= 0)
                        result.Add(row);
                }
                // Child bands are searched after the row itself, so each parent comes before its
                // children in the result.
                for (int i = 0; i < row.ChildBands.Count; i++)
                    CollectRowsByLinks(row.ChildBands[i].Rows, closeCode, links, result);
            }
        }

        #endregion
    }
}
