// Stand-in for Infragistics WinForms (UltraWinStatusBar): a status bar panel (text, or a progress bar with its label).
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinStatusBar
{
    /// <summary>
    /// Панель строки состояния: текст или полоса прогресса с подписью
    /// </summary>
    public class UltraStatusPanel
    {
        #region Fields
        private readonly ToolStripStatusLabel m_label = new ToolStripStatusLabel();
        private readonly ToolStripProgressBar m_bar = new ToolStripProgressBar();
        private readonly ProgressBarInfo m_progressBarInfo;
        private PanelStyle m_style;
        private string m_text;
        private bool m_visible = true;
        private int m_width = 100;
        private PanelSizingMode m_sizingMode;
        #endregion

        public UltraStatusPanel()
        {
            m_progressBarInfo = new ProgressBarInfo(this, m_bar);
        }

        #region Properties
        public string Key { get; set; }

        public PanelStyle Style
        {
            get { return m_style; }
            set { m_style = value; Apply(); }
        }

        public string Text
        {
            get { return m_text; }
            set { m_text = value; Apply(); }
        }

        public bool Visible
        {
            get { return m_visible; }
            set { m_visible = value; Apply(); }
        }

        public int Width
        {
            get { return m_width; }
            set { m_width = value; Apply(); }
        }

        public PanelSizingMode SizingMode
        {
            get { return m_sizingMode; }
            set { m_sizingMode = value; Apply(); }
        }

        public string ToolTipText
        {
            get { return m_label.ToolTipText; }
            set { m_label.ToolTipText = value; m_bar.ToolTipText = value; }
        }

        /// <summary>
        /// In this stub WrapText is only stored: Apply never reads it, so panel text is not
        /// wrapped. Infragistics wraps the panel text when this is set.
        /// </summary>
        public DefaultableBoolean WrapText { get; set; }

        public ProgressBarInfo ProgressBarInfo
        {
            get { return m_progressBarInfo; }
        }
        #endregion

        #region View
        /// <summary>Элементы панели в строке состояния: подпись и полоса</summary>
        internal ToolStripItem[] Items
        {
            get { return new ToolStripItem[] { m_label, m_bar }; }
        }

        /// <summary>Переносит свойства на элементы: у полосы прогресса подпись — её Label</summary>
        internal void Apply()
        {
            bool progress = m_style == PanelStyle.Progress;
            m_label.Text = progress ? m_progressBarInfo.Label : m_text;
            m_label.Visible = m_visible && (!progress || !string.IsNullOrEmpty(m_label.Text));
            m_bar.Visible = m_visible && progress;
            m_label.Spring = !progress && m_sizingMode == PanelSizingMode.Spring;
            m_label.AutoSize = progress || m_sizingMode != PanelSizingMode.Adjustable;
            if (!m_label.AutoSize)
                m_label.Width = m_width;
            m_bar.Width = m_width;
        }
        #endregion
    }
}
