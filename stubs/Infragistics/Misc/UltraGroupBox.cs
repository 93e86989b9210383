// Stand-in for Infragistics WinForms (Misc): a group box, on GroupBox.
using System.Windows.Forms;

namespace Infragistics.Win.Misc
{
    /// <summary>
    /// Рамка группы
    /// </summary>
    public class UltraGroupBox : GroupBox
    {
    }
}
