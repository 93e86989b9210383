// Stand-in for Infragistics WinForms (UltraWinToolbars): holder of a tool's appearance (its image).
using System.Drawing;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Оформление инструмента; из него берётся картинка элемента
    /// </summary>
    public class AppearancesHolder
    {
        private AppearanceBase m_appearance;

        public AppearanceBase Appearance
        {
            get
            {
                if (m_appearance == null)
                    m_appearance = new Infragistics.Win.Appearance();
                return m_appearance;
            }
            set { m_appearance = value; }
        }

        internal Image Image
        {
            get { return m_appearance == null ? null : m_appearance.Image as Image; }
        }
    }
}
