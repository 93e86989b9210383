using System.Windows.Forms;
using ToolBase = Infragistics.Win.UltraWinToolbars.ToolBase;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Поиск кнопок панелей инструментов формы по ключу инструмента
    /// </summary>
    internal static class ToolStrips
    {
        /// <summary>Кнопка с ключом key на панелях формы и в их подменю</summary>
        public static ToolStripItem FindTool(Control control, string key)
        {
            foreach (Control child in control.Controls)
            {
                ToolStrip strip = child as ToolStrip;
                ToolStripItem item = strip == null ? null : FindTool(strip.Items, key);
                if ((item ?? (item = FindTool(child, key))) != null)
                    return item;
            }
            return null;
        }

        /// <summary>Щелчок мышью по показанному элементу: наведение, нажатие и отпускание на полосе, где он показан</summary>
        public static void Click(ToolStripItem item)
        {
            ToolStrip strip = item.GetCurrentParent();
            MouseEventArgs args = new MouseEventArgs(MouseButtons.Left, 1, item.Bounds.X + item.Bounds.Width / 2, item.Bounds.Y + item.Bounds.Height / 2, 0);
            foreach (string handler in new[] { "OnMouseMove", "OnMouseDown", "OnMouseUp" })
                GridMouse.Raise(strip, handler, args);
        }

        /// <summary>Кнопка с ключом key среди элементов и их подменю</summary>
        public static ToolStripItem FindTool(ToolStripItemCollection items, string key)
        {
            foreach (ToolStripItem item in items)
            {
                ToolStripDropDownItem popup = item as ToolStripDropDownItem;
                ToolStripItem found = item.Tag is ToolBase && ((ToolBase)item.Tag).Key == key ? item
                    : popup == null ? null : FindTool(popup.DropDownItems, key);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
