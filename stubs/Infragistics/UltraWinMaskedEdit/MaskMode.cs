// Stand-in for Infragistics WinForms (UltraWinMaskedEdit): how masked text is read.
namespace Infragistics.Win.UltraWinMaskedEdit
{
    /// <summary>Raw: значение без символов маски</summary>
    public enum MaskMode { Raw }
}
