// Stand-in for Infragistics WinForms (UltraWinToolbars): a dock area of a form; the top one holds the tool bars.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Область размещения панелей у края формы; полосы панелей кладутся в верхнюю область
    /// друг под другом, и её высота равна их сумме
    /// </summary>
    public class UltraToolbarsDockArea : Control
    {
        private DockedPosition m_dockedPosition;
        private UltraToolbarsManager m_manager;

        public DockedPosition DockedPosition
        {
            get { return m_dockedPosition; }
            set
            {
                m_dockedPosition = value;
                switch (value)
                {
                    case DockedPosition.Top: Dock = DockStyle.Top; break;
                    case DockedPosition.Bottom: Dock = DockStyle.Bottom; break;
                    case DockedPosition.Left: Dock = DockStyle.Left; break;
                    default: Dock = DockStyle.Right; break;
                }
            }
        }

        public UltraToolbarsManager ToolbarsManager
        {
            get { return m_manager; }
            set
            {
                m_manager = value;
                if (value != null)
                    value.AddDockArea(this);
            }
        }

        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            if (m_manager != null)
                m_manager.Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (m_dockedPosition != DockedPosition.Top)
                return;
            int top = 0;
            foreach (Control strip in Controls)
            {
                strip.SetBounds(0, top, ClientSize.Width, strip.GetPreferredSize(ClientSize).Height);
                top += strip.Height;
            }
            if (Height != top)
                Height = top;
        }
    }
}
