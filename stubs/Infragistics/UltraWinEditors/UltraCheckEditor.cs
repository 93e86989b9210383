// Stand-in for Infragistics WinForms (UltraWinEditors): a check editor, on CheckBox.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    /// <summary>
    /// Флажок
    /// </summary>
    public class UltraCheckEditor : CheckBox
    {
    }
}
