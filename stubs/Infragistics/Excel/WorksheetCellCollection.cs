// Stands in for Infragistics: the cells of a worksheet row (created on first access).
using System.Collections.Generic;

namespace Infragistics.Excel
{
    /// <summary>Ячейки строки листа.</summary>
    public class WorksheetCellCollection
    {
        private readonly SortedDictionary<int, WorksheetCell> m_cells = new SortedDictionary<int, WorksheetCell>();

        /// <summary>Ячейка по номеру колонки.</summary>
        public WorksheetCell this[int index]
        {
            get
            {
                WorksheetCell cell;
                if (!m_cells.TryGetValue(index, out cell)) m_cells.Add(index, cell = new WorksheetCell());
                return cell;
            }
        }

        internal IEnumerable<KeyValuePair<int, WorksheetCell>> Items { get { return m_cells; } }
    }
}
