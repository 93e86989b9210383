// Stands in for Infragistics: arguments of the cell events.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы события ячейки.</summary>
    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(UltraGridCell cell)
        {
            Cell = cell;
        }

        /// <summary>Ячейка.</summary>
        public UltraGridCell Cell { get; private set; }
    }
}
