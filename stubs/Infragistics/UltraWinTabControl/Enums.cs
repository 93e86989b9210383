// Stand-in for Infragistics WinForms (UltraWinTabControl): the enumerations the code names.
namespace Infragistics.Win.UltraWinTabControl
{
    public enum UltraTabControlStyle { Default, Office2007Ribbon }

    public enum ViewStyle { Default, Office2003 }
}
