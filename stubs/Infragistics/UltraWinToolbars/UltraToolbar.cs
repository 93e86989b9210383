// Stand-in for Infragistics WinForms (UltraWinToolbars): a tool bar, shown as a ToolStrip.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Панель инструментов; изображается полосой ToolStrip
    /// </summary>
    public class UltraToolbar
    {
        #region Fields
        private readonly string m_key;
        private readonly ToolsCollection m_tools;
        private readonly ToolbarSettings m_settings = new ToolbarSettings();
        internal UltraToolbarsManager m_manager;
        private ToolStrip m_strip;
        #endregion

        public UltraToolbar(string key)
        {
            m_key = key;
            m_tools = new ToolsCollection(this);
        }

        #region Properties
        public string Key
        {
            get { return m_key; }
        }

        public ToolsCollection Tools
        {
            get { return m_tools; }
        }

        public ToolbarSettings Settings
        {
            get { return m_settings; }
        }

        public string Text { get; set; }

        /// <summary>
        /// In this stub DockedColumn and DockedRow are only stored: PlaceStrips adds the strips in
        /// collection order. Infragistics positions docked toolbars by row and column.
        /// </summary>
        public int DockedColumn { get; set; }

        public int DockedRow { get; set; }
        #endregion

        #region View
        /// <summary>Полоса панели</summary>
        internal ToolStrip Strip
        {
            get
            {
                if (m_strip == null)
                {
                    m_strip = new ToolStrip();
                    m_strip.Dock = DockStyle.None;
                    m_strip.GripStyle = ToolStripGripStyle.Hidden;
                    m_strip.Text = Text;
                }
                return m_strip;
            }
        }

        /// <summary>Перестраивает элементы полосы по экземплярам инструментов</summary>
        internal void Rebuild()
        {
            Strip.SuspendLayout();
            UltraToolbarsManager.DisposeItems(Strip.Items);
            m_tools.FillItems(Strip.Items, false);
            Strip.ResumeLayout();
        }
        #endregion
    }
}
