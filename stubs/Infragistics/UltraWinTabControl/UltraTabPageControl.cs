// Stand-in for Infragistics WinForms (UltraWinTabControl): the page of a tab.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinTabControl
{
    /// <summary>
    /// Страница вкладки
    /// </summary>
    public class UltraTabPageControl : TabPage
    {
    }
}
