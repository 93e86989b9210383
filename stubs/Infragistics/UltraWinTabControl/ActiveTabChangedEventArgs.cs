// Stand-in for Infragistics WinForms (UltraWinTabControl): the data of ActiveTabChanged.
using System;

namespace Infragistics.Win.UltraWinTabControl
{
    /// <summary>
    /// Данные смены активной вкладки
    /// </summary>
    public class ActiveTabChangedEventArgs : EventArgs
    {
        private readonly UltraTab m_tab;

        public ActiveTabChangedEventArgs(UltraTab tab)
        {
            m_tab = tab;
        }

        /// <summary>Новая активная вкладка</summary>
        public UltraTab Tab
        {
            get { return m_tab; }
        }
    }

    public delegate void ActiveTabChangedEventHandler(object sender, ActiveTabChangedEventArgs e);
}
