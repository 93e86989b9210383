// Stands in for Infragistics: a worksheet cell.
namespace Infragistics.Excel
{
    /// <summary>Ячейка листа.</summary>
    public class WorksheetCell
    {
        private WorksheetCellFormat m_format;

        /// <summary>Значение (строка, число, дата, логическое).</summary>
        public object Value { get; set; }

        /// <summary>Формат ячейки.</summary>
        public IWorksheetCellFormat CellFormat { get { return m_format ?? (m_format = new WorksheetCellFormat()); } }

        internal WorksheetCellFormat FormatIfAny { get { return m_format; } }
    }
}
