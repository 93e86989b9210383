// Stands in for Infragistics: arguments of InitializeLayout.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы инициализации раскладки.</summary>
    public class InitializeLayoutEventArgs : EventArgs
    {
        public InitializeLayoutEventArgs(UltraGridLayout layout)
        {
            Layout = layout;
        }

        /// <summary>Раскладка грида.</summary>
        public UltraGridLayout Layout { get; private set; }
    }
}
