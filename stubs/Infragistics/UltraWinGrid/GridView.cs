// Stands in for Infragistics: the DataGridView (virtual mode) that shows an UltraGrid's rows.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>
    /// Таблица Windows Forms, показывающая строки UltraGrid в виртуальном режиме. Сообщает
    /// гриду о смене текущей ячейки до и после неё, о щелчках по заголовкам строк и отдаёт ему
    /// Enter, Delete, + и -.
    /// </summary>
    internal class GridView : DataGridView
    {
        private readonly UltraGrid m_owner;

        internal GridView(UltraGrid owner)
        {
            m_owner = owner;
            VirtualMode = true;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            AllowUserToOrderColumns = true;
            SelectionMode = DataGridViewSelectionMode.CellSelect;
            MultiSelect = false;
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            RowHeadersWidth = 30;
            BorderStyle = BorderStyle.None;
        }

        protected override bool SetCurrentCellAddressCore(int columnIndex, int rowIndex, bool setAnchorCellAddress, bool validateCurrentCell, bool throughMouseClick)
        {
            if (!m_owner.BeforeViewCurrentChange(rowIndex)) return false;
            bool result = base.SetCurrentCellAddressCore(columnIndex, rowIndex, setAnchorCellAddress, validateCurrentCell, throughMouseClick);
            if (result) m_owner.AfterViewCurrentChange();
            return result;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Щелчок по заголовку строки (знак раскрытия, селектор) таблица Mono не передаёт в RowHeaderMouseClick.
            HitTestInfo hit = HitTest(e.X, e.Y);
            if (hit.Type == DataGridViewHitTestType.RowHeader)
                OnRowHeaderMouseClick(new DataGridViewCellMouseEventArgs(-1, hit.RowIndex, e.X, e.Y - GetRowDisplayRectangle(hit.RowIndex, false).Y, e));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Enter || base.IsInputKey(keyData);
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Enter в режиме правки уходит в KeyPress грида, а не переводит на строку ниже.
            if (keyData == Keys.Enter && IsCurrentCellInEditMode)
            {
                m_owner.RaiseKeyPress('\r');
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            return m_owner.HandleViewKey(e.KeyData) || base.ProcessDataGridViewKey(e);
        }
    }
}
