// Stands in for Infragistics: arguments of AfterRowFilterChanged.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы после изменения фильтра строк.</summary>
    public class AfterRowFilterChangedEventArgs : EventArgs
    {
        public AfterRowFilterChangedEventArgs(UltraGridColumn column)
        {
            Column = column;
        }

        /// <summary>Колонка, фильтр которой изменился.</summary>
        public UltraGridColumn Column { get; private set; }
    }
}
