// Stand-in for Infragistics WinForms (UltraWinToolTip): the tool tip of one control.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolTip
{
    /// <summary>
    /// Подсказка одного контрола
    /// </summary>
    public class UltraToolTipInfo
    {
        private readonly ToolTip m_toolTip;
        private readonly Control m_control;

        internal UltraToolTipInfo(ToolTip toolTip, Control control)
        {
            m_toolTip = toolTip;
            m_control = control;
        }

        public string ToolTipText
        {
            get { return m_toolTip.GetToolTip(m_control); }
            set { m_toolTip.SetToolTip(m_control, value); }
        }
    }
}
