// Stand-in for Infragistics WinForms (UltraWinToolTip): tool tips of controls, on ToolTip.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolTip
{
    /// <summary>
    /// Всплывающие подсказки контролов
    /// </summary>
    public class UltraToolTipManager : Component
    {
        private readonly ToolTip m_toolTip = new ToolTip();
        private readonly Dictionary<Control, UltraToolTipInfo> m_infos = new Dictionary<Control, UltraToolTipInfo>();

        public UltraToolTipManager(IContainer container)
        {
            container.Add(this);
        }

        /// <summary>Подсказка контрола (создаётся при первом обращении)</summary>
        public UltraToolTipInfo GetUltraToolTip(Control control)
        {
            UltraToolTipInfo info;
            if (!m_infos.TryGetValue(control, out info))
            {
                info = new UltraToolTipInfo(m_toolTip, control);
                m_infos.Add(control, info);
            }
            return info;
        }

        public int AutoPopDelay
        {
            get { return m_toolTip.AutoPopDelay; }
            set { m_toolTip.AutoPopDelay = value; }
        }

        public string ToolTipTitle
        {
            get { return m_toolTip.ToolTipTitle; }
            set { m_toolTip.ToolTipTitle = value; }
        }

        public Control ContainingControl { get; set; }

        /// <summary>
        /// In this stub the image is only stored and never handed to the ToolTip, so no image
        /// shows. Infragistics shows this image in the tool tip.
        /// </summary>
        public ToolTipImage ToolTipImage { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
