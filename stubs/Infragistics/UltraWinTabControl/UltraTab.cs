// Stand-in for Infragistics WinForms (UltraWinTabControl): a tab and its page.
namespace Infragistics.Win.UltraWinTabControl
{
    /// <summary>
    /// Вкладка: заголовок, страница, видимость, активность
    /// </summary>
    public class UltraTab
    {
        #region Fields
        private UltraTabPageControl m_tabPage;
        private string m_text;
        private bool m_visible = true;
        internal UltraTabControl m_owner;
        #endregion

        public UltraTab()
        {
        }

        internal UltraTab(string key)
        {
            Key = key;
            Text = key;
            TabPage = new UltraTabPageControl();
        }

        #region Properties
        public string Key { get; private set; }

        public UltraTabPageControl TabPage
        {
            get { return m_tabPage; }
            set
            {
                m_tabPage = value;
                if (value != null)
                    value.Text = m_text;
            }
        }

        public string Text
        {
            get { return m_text; }
            set
            {
                m_text = value;
                if (m_tabPage != null)
                    m_tabPage.Text = value;
            }
        }

        /// <summary>Скрытая вкладка убирается из набора страниц</summary>
        public bool Visible
        {
            get { return m_visible; }
            set
            {
                m_visible = value;
                if (m_owner != null)
                    m_owner.SyncPages();
            }
        }

        public int Index
        {
            get { return m_owner == null ? -1 : m_owner.Tabs.m_list.IndexOf(this); }
        }

        /// <summary>Вкладка открыта</summary>
        public bool Active
        {
            get { return m_owner != null && m_tabPage != null && m_owner.SelectedTab == m_tabPage; }
            set
            {
                if (value)
                    Selected = true;
            }
        }

        public bool Selected
        {
            get { return Active; }
            set
            {
                if (value && m_owner != null && m_owner.TabPages.Contains(m_tabPage))
                    m_owner.SelectedTab = m_tabPage;
            }
        }
        #endregion
    }
}
