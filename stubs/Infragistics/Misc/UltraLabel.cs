// Stand-in for Infragistics WinForms (Misc): a label, on Label.
using System.Windows.Forms;

namespace Infragistics.Win.Misc
{
    /// <summary>
    /// Подпись
    /// </summary>
    public class UltraLabel : Label
    {
        private readonly Appearance m_appearance = new Appearance();

        /// <summary>Оформление (хранится)</summary>
        public Appearance Appearance
        {
            get { return m_appearance; }
        }

        public bool WrapText { get; set; }
    }
}
