// Stands in for Infragistics: a workbook (an in-memory model written out by BIFF8Writer).
namespace Infragistics.Excel
{
    /// <summary>Книга Excel.</summary>
    public class Workbook
    {
        private readonly WorksheetCollection m_worksheets = new WorksheetCollection();

        /// <summary>Листы.</summary>
        public WorksheetCollection Worksheets { get { return m_worksheets; } }
    }
}
