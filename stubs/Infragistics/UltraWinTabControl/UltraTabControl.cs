// Stand-in for Infragistics WinForms (UltraWinTabControl): the tab control, on TabControl (hidden tabs are taken out of TabPages).
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinTabControl
{
    /// <summary>
    /// Набор вкладок: видимые вкладки коллекции Tabs показываются страницами TabControl в их порядке
    /// </summary>
    public class UltraTabControl : TabControl, ISupportInitialize
    {
        private readonly UltraTabsCollection m_tabs;
        /// <summary>Идёт перестановка страниц</summary>
        internal bool m_syncing;

        public UltraTabControl()
        {
            m_tabs = new UltraTabsCollection(this);
        }

        #region Properties
        public UltraTabsCollection Tabs
        {
            get { return m_tabs; }
        }

        /// <summary>Вкладка открытой страницы</summary>
        public UltraTab ActiveTab
        {
            get { return m_tabs.m_list.Find(tab => tab.TabPage != null && tab.TabPage == SelectedTab); }
        }

        /// <summary>Страница общих контролов (как вкладка не показывается)</summary>
        public UltraTabSharedControlsPage SharedControlsPage { get; set; }

        public UltraTabControlStyle Style { get; set; }

        public ViewStyle ViewStyle { get; set; }
        #endregion

        #region Events
        public event ActiveTabChangedEventHandler ActiveTabChanged;

        protected override void OnSelectedIndexChanged(System.EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (!m_syncing && ActiveTabChanged != null)
                ActiveTabChanged(this, new ActiveTabChangedEventArgs(ActiveTab));
        }
        #endregion

        #region Pages
        /// <summary>Приводит TabPages к видимым вкладкам в порядке коллекции</summary>
        internal void SyncPages()
        {
            List<TabPage> pages = new List<TabPage>();
            foreach (UltraTab tab in m_tabs.m_list)
            {
                if (tab.Visible)
                    pages.Add(tab.TabPage);
            }
            bool same = pages.Count == TabPages.Count;
            for (int i = 0; same && i < pages.Count; i++)
                same = TabPages[i] == pages[i];
            if (same)
                return;
            TabPage selected = SelectedTab;
            m_syncing = true;
            try
            {
                TabPages.Clear();
                TabPages.AddRange(pages.ToArray());
                if (selected != null && pages.Contains(selected))
                    SelectedTab = selected;
            }
            finally
            {
                m_syncing = false;
            }
        }

        protected override Control.ControlCollection CreateControlsInstance()
        {
            return new PagesCollection(this);
        }

        /// <summary>
        /// Контролы набора: страница вкладки становится страницей TabControl только через свою
        /// вкладку, страница общих контролов — никогда
        /// </summary>
        private class PagesCollection : TabControl.ControlCollection
        {
            private readonly UltraTabControl m_owner;

            public PagesCollection(UltraTabControl owner) : base(owner)
            {
                m_owner = owner;
            }

            public override void Add(Control value)
            {
                if (value is UltraTabSharedControlsPage || (value is UltraTabPageControl && !m_owner.m_syncing))
                    return;
                base.Add(value);
            }
        }
        #endregion

        #region ISupportInitialize
        public void BeginInit()
        {
        }

        public void EndInit()
        {
            SyncPages();
        }
        #endregion
    }
}
