// Stand-in for Infragistics WinForms (Misc): a label, on Label.
using System.Windows.Forms;

namespace Infragistics.Win.Misc
{
    /// <summary>
    /// Подпись; цвета и шрифт оформления переносятся на неё
    /// </summary>
    public class UltraLabel : Label
    {
        private readonly Appearance m_appearance = new Appearance();

        public UltraLabel()
        {
            m_appearance.Changed += delegate { m_appearance.ApplyTo(this); };
        }

        public Appearance Appearance
        {
            get { return m_appearance; }
        }

        public bool WrapText { get; set; }
    }
}
