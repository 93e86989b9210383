// Stands in for Infragistics: the Infragistics.Excel enumerations the client uses.
namespace Infragistics.Excel
{
    /// <summary>Стиль линии рамки ячейки.</summary>
    public enum CellBorderLineStyle { Default, None, Thin, Medium, Thick }

    /// <summary>Логическое значение с вариантом «по умолчанию».</summary>
    public enum ExcelDefaultableBoolean { Default, True, False }

    /// <summary>Узор заливки ячейки.</summary>
    public enum FillPatternStyle { Default, None, Solid }
}
