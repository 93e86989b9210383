// Stands in for Infragistics: arguments of InitializeRow.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы инициализации строки.</summary>
    public class InitializeRowEventArgs : EventArgs
    {
        public InitializeRowEventArgs(UltraGridRow row, bool reInitialize)
        {
            Row = row;
            ReInitialize = reInitialize;
        }

        /// <summary>Строка.</summary>
        public UltraGridRow Row { get; private set; }

        /// <summary>true - повторная инициализация после изменения данных строки.</summary>
        public bool ReInitialize { get; private set; }
    }
}
