// Stands in for Infragistics: a worksheet row.
namespace Infragistics.Excel
{
    /// <summary>Строка листа.</summary>
    public class WorksheetRow
    {
        private readonly WorksheetCellCollection m_cells = new WorksheetCellCollection();

        /// <summary>Ячейки.</summary>
        public WorksheetCellCollection Cells { get { return m_cells; } }
    }
}
