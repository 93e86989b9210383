// Stand-in for Infragistics WinForms (UltraWinToolbars): holder of a tool's appearance (its image).
using System;
using System.Drawing;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Оформление инструмента; из него берётся картинка элемента
    /// </summary>
    public class AppearancesHolder
    {
        private readonly EventHandler m_changed;
        private AppearanceBase m_appearance;

        /// <param name="changed">вызывается при смене оформления или его свойств</param>
        internal AppearancesHolder(EventHandler changed)
        {
            m_changed = changed;
        }

        public AppearanceBase Appearance
        {
            get
            {
                if (m_appearance == null)
                    Appearance = new Infragistics.Win.Appearance();
                return m_appearance;
            }
            set
            {
                if (m_appearance != null)
                    m_appearance.Changed -= m_changed;
                m_appearance = value;
                if (value != null)
                    value.Changed += m_changed;
                m_changed(this, EventArgs.Empty);
            }
        }

        internal Image Image
        {
            get { return m_appearance == null ? null : m_appearance.GetImage(); }
        }
    }
}
