// Stand-in for Infragistics WinForms (UltraWinStatusBar): the enumerations the code names.
namespace Infragistics.Win.UltraWinStatusBar
{
    public enum PanelSizingMode { Default, Adjustable, Automatic, Spring }

    /// <summary>Стиль панели; Progress и ProgressBar — один и тот же стиль</summary>
    public enum PanelStyle { Text, Progress, ProgressBar = Progress }

    public enum ViewStyle { Default, Office2003, VisualStudio2005 }
}
