// Stands in for Infragistics: arguments of the row events.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы события строки.</summary>
    public class RowEventArgs : EventArgs
    {
        public RowEventArgs(UltraGridRow row)
        {
            Row = row;
        }

        /// <summary>Строка.</summary>
        public UltraGridRow Row { get; private set; }
    }
}
