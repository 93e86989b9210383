// Stands in for Infragistics: the rows of a worksheet (created on first access).
using System.Collections.Generic;

namespace Infragistics.Excel
{
    /// <summary>Строки листа.</summary>
    public class WorksheetRowCollection
    {
        private readonly SortedDictionary<int, WorksheetRow> m_rows = new SortedDictionary<int, WorksheetRow>();

        /// <summary>Строка по номеру.</summary>
        public WorksheetRow this[int index]
        {
            get
            {
                WorksheetRow row;
                if (!m_rows.TryGetValue(index, out row)) m_rows.Add(index, row = new WorksheetRow());
                return row;
            }
        }

        internal IEnumerable<KeyValuePair<int, WorksheetRow>> Items { get { return m_rows; } }
    }
}
