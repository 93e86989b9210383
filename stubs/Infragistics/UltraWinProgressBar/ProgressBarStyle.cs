// Stand-in for Infragistics WinForms (UltraWinProgressBar): the look of a progress bar.
namespace Infragistics.Win.UltraWinProgressBar
{
    public enum ProgressBarStyle { Default, Continuous }
}
