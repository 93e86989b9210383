// Stand-in for Infragistics WinForms (UltraWinStatusBar): the panels of a status bar, by key.
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinStatusBar
{
    /// <summary>
    /// Панели строки состояния
    /// </summary>
    public class StatusPanelsCollection
    {
        private readonly UltraStatusBar m_statusBar;
        private readonly List<UltraStatusPanel> m_list = new List<UltraStatusPanel>();

        internal StatusPanelsCollection(UltraStatusBar statusBar)
        {
            m_statusBar = statusBar;
        }

        public UltraStatusPanel this[int index]
        {
            get { return m_list[index]; }
        }

        /// <summary>Панель по ключу; null, если её нет</summary>
        public UltraStatusPanel this[string key]
        {
            // A key that no panel has gives null in this stub, unlike Infragistics, whose keyed
            // collections throw.
            get { return m_list.Find(panel => panel.Key == key); }
        }

        public int IndexOf(string key)
        {
            return m_list.FindIndex(panel => panel.Key == key);
        }

        public UltraStatusPanel Add(string key)
        {
            UltraStatusPanel panel = new UltraStatusPanel();
            panel.Key = key;
            Add(panel);
            return panel;
        }

        public void AddRange(UltraStatusPanel[] panels)
        {
            foreach (UltraStatusPanel panel in panels)
                Add(panel);
        }

        private void Add(UltraStatusPanel panel)
        {
            m_list.Add(panel);
            m_statusBar.Items.AddRange(panel.Items);
            panel.Apply();
        }
    }
}
