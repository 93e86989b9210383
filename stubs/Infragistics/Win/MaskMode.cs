// Stands in for Infragistics: how a masked value is read or shown (used by grid columns).
namespace Infragistics.Win.UltraWinMaskedEdit
{
    /// <summary>Режим маски: Raw - только введённые символы, без литералов маски.</summary>
    public enum MaskMode { Raw, IncludeLiterals, IncludePromptChars, IncludeBoth }
}
