// Stands in for Infragistics: the stand-in's cell format (font, borders, fill).
using System.Drawing;

namespace Infragistics.Excel
{
    /// <summary>Формат ячейки: шрифт, рамки, заливка.</summary>
    internal class WorksheetCellFormat : IWorksheetCellFormat, IWorkbookFont
    {
        public IWorkbookFont Font { get { return this; } }

        public ExcelDefaultableBoolean Bold { get; set; }

        public int Height { get; set; }

        public CellBorderLineStyle BottomBorderStyle { get; set; }

        public CellBorderLineStyle LeftBorderStyle { get; set; }

        public CellBorderLineStyle RightBorderStyle { get; set; }

        public CellBorderLineStyle TopBorderStyle { get; set; }

        public FillPatternStyle FillPattern { get; set; }

        public Color FillPatternForegroundColor { get; set; }

        /// <summary>Ключ для повторного использования одинаковых стилей при записи.</summary>
        internal string Key
        {
            get
            {
                return string.Join("|", Bold, Height, BottomBorderStyle, LeftBorderStyle, RightBorderStyle, TopBorderStyle,
                    FillPattern, FillPatternForegroundColor.ToArgb());
            }
        }
    }
}
