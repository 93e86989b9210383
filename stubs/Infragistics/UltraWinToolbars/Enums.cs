// Stand-in for Infragistics WinForms (UltraWinToolbars): the enumerations the code names.
namespace Infragistics.Win.UltraWinToolbars
{
    public enum DockedPosition { Top, Bottom, Left, Right }

    public enum RuntimeCustomizationOptions { Default, None }

    public enum ToolbarStyle { Default, OfficeXP, Office2003 }

    public enum DropDownArrowStyle { Standard, Segmented }

    public enum MenuAnimationStyle { Default, Random }

    public enum ToolDisplayStyle { Default, TextOnlyAlways }
}
