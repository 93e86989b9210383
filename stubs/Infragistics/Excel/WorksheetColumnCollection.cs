// Stands in for Infragistics: the columns of a worksheet (created on first access).
using System.Collections.Generic;

namespace Infragistics.Excel
{
    /// <summary>Колонки листа.</summary>
    public class WorksheetColumnCollection
    {
        private readonly SortedDictionary<int, WorksheetColumn> m_columns = new SortedDictionary<int, WorksheetColumn>();

        /// <summary>Колонка по номеру.</summary>
        public WorksheetColumn this[int index]
        {
            get
            {
                WorksheetColumn column;
                if (!m_columns.TryGetValue(index, out column)) m_columns.Add(index, column = new WorksheetColumn());
                return column;
            }
        }

        internal IEnumerable<KeyValuePair<int, WorksheetColumn>> Items { get { return m_columns; } }
    }
}
