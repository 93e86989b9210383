// Stands in for Infragistics: the cells of a row (one per column of the row's band).
using System.Collections;
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Ячейки строки.</summary>
    public class CellsCollection : IEnumerable<UltraGridCell>
    {
        private readonly UltraGridRow m_row;
        private readonly Dictionary<UltraGridColumn, UltraGridCell> m_cells = new Dictionary<UltraGridColumn, UltraGridCell>();

        internal CellsCollection(UltraGridRow row)
        {
            m_row = row;
        }

        /// <summary>Ячейка колонки.</summary>
        public UltraGridCell this[UltraGridColumn column]
        {
            get
            {
                UltraGridCell cell;
                if (!m_cells.TryGetValue(column, out cell))
                {
                    cell = new UltraGridCell(m_row, column);
                    m_cells.Add(column, cell);
                }
                return cell;
            }
        }

        /// <summary>Ячейка по номеру колонки.</summary>
        public UltraGridCell this[int index] { get { return this[m_row.Band.Columns[index]]; } }

        /// <summary>Ячейка по ключу колонки.</summary>
        public UltraGridCell this[string key] { get { return this[m_row.Band.Columns[key]]; } }

        /// <summary>Номер ячейки колонки с ключом или -1.</summary>
        public int IndexOf(string key)
        {
            return m_row.Band.Columns.IndexOf(key);
        }

        /// <summary>Ячейка колонки, если она уже создана.</summary>
        internal UltraGridCell IfCreated(UltraGridColumn column)
        {
            UltraGridCell cell;
            return m_cells.TryGetValue(column, out cell) ? cell : null;
        }

        public IEnumerator<UltraGridCell> GetEnumerator()
        {
            foreach (UltraGridColumn column in m_row.Band.Columns)
            {
                yield return this[column];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
