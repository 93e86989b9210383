// Stand-in for Infragistics WinForms (UltraWinStatusBar): the progress bar settings of a panel.
using System;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinStatusBar
{
    /// <summary>
    /// Полоса прогресса панели
    /// </summary>
    public class ProgressBarInfo
    {
        private readonly UltraStatusPanel m_panel;
        private readonly ToolStripProgressBar m_bar;
        private string m_label;
        private int m_value;
        private Infragistics.Win.UltraWinProgressBar.ProgressBarStyle m_style;

        internal ProgressBarInfo(UltraStatusPanel panel, ToolStripProgressBar bar)
        {
            m_panel = panel;
            m_bar = bar;
        }

        /// <summary>Подпись к полосе</summary>
        public string Label
        {
            get { return m_label; }
            set { m_label = value; m_panel.Apply(); }
        }

        public int Maximum
        {
            get { return m_bar.Maximum; }
            set { m_bar.Maximum = value; Value = m_value; }
        }

        public int Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                m_bar.Value = Math.Max(m_bar.Minimum, Math.Min(m_bar.Maximum, value));
            }
        }

        /// <summary>
        /// In this stub the segment width is only stored and never reaches the
        /// ToolStripProgressBar. Infragistics draws the bar's segments at this width.
        /// </summary>
        public int SegmentWidth { get; set; }

        public Infragistics.Win.UltraWinProgressBar.ProgressBarStyle Style
        {
            get { return m_style; }
            set
            {
                m_style = value;
                m_bar.Style = value == Infragistics.Win.UltraWinProgressBar.ProgressBarStyle.Continuous
                    ? System.Windows.Forms.ProgressBarStyle.Continuous : System.Windows.Forms.ProgressBarStyle.Blocks;
            }
        }
    }
}
