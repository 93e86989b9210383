// Stand-in for Infragistics WinForms (Misc): a button, on Button.
using System.Windows.Forms;

namespace Infragistics.Win.Misc
{
    /// <summary>
    /// Кнопка
    /// </summary>
    public class UltraButton : Button
    {
        public UIElementButtonStyle ButtonStyle { get; set; }
    }
}
