// Stands in for Infragistics: arguments of DoubleClickRow.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы двойного щелчка по строке.</summary>
    public class DoubleClickRowEventArgs : EventArgs
    {
        public DoubleClickRowEventArgs(UltraGridRow row)
        {
            Row = row;
        }

        /// <summary>Строка.</summary>
        public UltraGridRow Row { get; private set; }
    }
}
