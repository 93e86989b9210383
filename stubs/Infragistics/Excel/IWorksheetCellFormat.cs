// Stands in for Infragistics: the format of a worksheet cell.
using System.Drawing;

namespace Infragistics.Excel
{
    /// <summary>Формат ячейки листа.</summary>
    public interface IWorksheetCellFormat
    {
        /// <summary>Шрифт.</summary>
        IWorkbookFont Font { get; }

        CellBorderLineStyle BottomBorderStyle { get; set; }

        CellBorderLineStyle LeftBorderStyle { get; set; }

        CellBorderLineStyle RightBorderStyle { get; set; }

        CellBorderLineStyle TopBorderStyle { get; set; }

        /// <summary>Узор заливки.</summary>
        FillPatternStyle FillPattern { get; set; }

        /// <summary>Цвет заливки.</summary>
        Color FillPatternForegroundColor { get; set; }
    }
}
