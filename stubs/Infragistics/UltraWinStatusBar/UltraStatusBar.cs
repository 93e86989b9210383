// Stand-in for Infragistics WinForms (UltraWinStatusBar): the status bar, on StatusStrip.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinStatusBar
{
    /// <summary>
    /// Строка состояния с панелями по ключам
    /// </summary>
    public class UltraStatusBar : StatusStrip
    {
        private readonly StatusPanelsCollection m_panels;

        public UltraStatusBar()
        {
            m_panels = new StatusPanelsCollection(this);
        }

        public StatusPanelsCollection Panels
        {
            get { return m_panels; }
        }

        public DefaultableBoolean UseOsThemes { get; set; }

        public ViewStyle ViewStyle { get; set; }
    }
}
