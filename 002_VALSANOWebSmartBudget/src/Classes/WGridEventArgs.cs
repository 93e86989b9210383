using System;
using Infragistics.Win.UltraWinGrid;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// аргументы для событий, связанных с "гридовым деревом"
    /// используется для упрощения описания делегатов
    /// </summary>
    public class WGridEventArgs : EventArgs
    {
        /// <summary>
        /// Row and ColumnKey are fixed at construction; ColumnKey stays an empty string, never
        /// null, when the single-argument constructor is used.
        /// </summary>
        public readonly UltraGridRow Row;
        public readonly string ColumnKey = "";

        public WGridEventArgs(UltraGridRow row)
        {
            Row = row;
        }

        public WGridEventArgs(UltraGridRow row, string columnKey)
        {
            Row = row;
            ColumnKey = columnKey;
        }
    }
}
