// Stand-in for Infragistics WinForms (UltraWinTabControl): the tabs of a tab control.
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinTabControl
{
    /// <summary>
    /// Вкладки набора
    /// </summary>
    public class UltraTabsCollection
    {
        private readonly UltraTabControl m_owner;
        internal readonly List<UltraTab> m_list = new List<UltraTab>();

        internal UltraTabsCollection(UltraTabControl owner)
        {
            m_owner = owner;
        }

        /// <summary>
        /// Tabs can be looked up here only by position, while the Infragistics collection can also
        /// be indexed by tab key.
        /// </summary>
        public UltraTab this[int index]
        {
            get { return m_list[index]; }
        }

        /// <summary>Добавляет вкладку с новой страницей</summary>
        public UltraTab Add(string key)
        {
            UltraTab tab = new UltraTab(key);
            AddRange(new UltraTab[] { tab });
            return tab;
        }

        public void AddRange(UltraTab[] tabs)
        {
            foreach (UltraTab tab in tabs)
            {
                if (tab.TabPage == null)
                    tab.TabPage = new UltraTabPageControl();
                tab.m_owner = m_owner;
                m_list.Add(tab);
            }
            m_owner.SyncPages();
        }
    }
}
