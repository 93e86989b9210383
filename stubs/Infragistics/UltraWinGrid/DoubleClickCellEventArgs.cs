// Stands in for Infragistics: arguments of DoubleClickCell.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы двойного щелчка по ячейке.</summary>
    public class DoubleClickCellEventArgs : EventArgs
    {
        public DoubleClickCellEventArgs(UltraGridCell cell)
        {
            Cell = cell;
        }

        /// <summary>Ячейка.</summary>
        public UltraGridCell Cell { get; private set; }
    }
}
