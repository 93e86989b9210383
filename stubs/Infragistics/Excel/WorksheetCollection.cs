// Stands in for Infragistics: the worksheets of a workbook.
using System.Collections;
using System.Collections.Generic;

namespace Infragistics.Excel
{
    /// <summary>Листы книги.</summary>
    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> m_sheets = new List<Worksheet>();

        /// <summary>Добавляет лист.</summary>
        public Worksheet Add(string name)
        {
            // Unlike Infragistics, a duplicate or invalid name is not rejected here.
            Worksheet sheet = new Worksheet(name);
            m_sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            return m_sheets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
