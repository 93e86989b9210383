// Stand-in for Infragistics WinForms (UltraWinTabControl): the page of controls shared by all tabs (never shown as a tab).
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinTabControl
{
    /// <summary>
    /// Страница общих контролов
    /// </summary>
    public class UltraTabSharedControlsPage : TabPage
    {
    }
}
