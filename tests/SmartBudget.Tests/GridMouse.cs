using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Щелчки и клавиши пользователя по гриду через обработку мыши и клавиш его таблицы
    /// </summary>
    internal static class GridMouse
    {
        /// <summary>Щелчок левой кнопкой в середине ячейки: нажатие, отпускание, щелчок</summary>
        public static void Click(UltraGrid grid, UltraGridCell cell)
        {
            DataGridView view = View(grid);
            Rectangle bounds = view.GetCellDisplayRectangle(view.Columns[cell.Column.Key].Index, RowIndex(grid, cell.Row), false);
            Click(view, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        }

        /// <summary>Щелчок по заголовку строки: по знаку раскрытия у его правого края или по селектору слева</summary>
        public static void ClickRowHeader(UltraGrid grid, UltraGridRow row, bool expander)
        {
            DataGridView view = View(grid);
            Rectangle bounds = view.GetRowDisplayRectangle(RowIndex(grid, row), false);
            Click(view, expander ? view.RowHeadersWidth - 9 : 4, bounds.Y + bounds.Height / 2);
        }

        private static void Click(Control control, int x, int y)
        {
            MouseEventArgs args = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            foreach (string handler in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
                Raise(control, handler, args);
        }

        /// <summary>Двойной щелчок по ячейке: два щелчка, затем двойной щелчок таблицы по ней</summary>
        public static void DoubleClick(UltraGrid grid, UltraGridCell cell)
        {
            Click(grid, cell);
            Click(grid, cell);
            DataGridView view = View(grid);
            Raise(view, "OnCellDoubleClick", new DataGridViewCellEventArgs(view.Columns[cell.Column.Key].Index, RowIndex(grid, cell.Row)));
        }

        /// <summary>Двойной щелчок по активной ячейке: первый щелчок открывает её редактор, второй приходит уже в него</summary>
        public static void DoubleClickActive(UltraGrid grid, UltraGridCell cell)
        {
            Click(grid, cell);
            Click(View(grid).EditingControl, 2, 2);
        }

        /// <summary>Нажатие клавиши в таблице грида</summary>
        public static void Press(UltraGrid grid, Keys key)
        {
            Raise(View(grid), "OnKeyDown", new KeyEventArgs(key));
        }

        private static DataGridView View(UltraGrid grid)
        {
            return grid.Controls.OfType<DataGridView>().Single();
        }

        /// <summary>Номер строки грида среди показанных его таблицей</summary>
        private static int RowIndex(UltraGrid grid, UltraGridRow row)
        {
            return ((IList)typeof(UltraGrid).GetField("m_display", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(grid)).IndexOf(row);
        }

        /// <summary>Защищённый обработчик событий контрола (OnMouseDown, OnKeyDown...)</summary>
        internal static void Raise(Control control, string handler, EventArgs args)
        {
            control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }
    }
}
