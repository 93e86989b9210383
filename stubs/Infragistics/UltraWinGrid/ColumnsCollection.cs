// Stands in for Infragistics: the columns of a band (keys compared without regard to case).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Колонки полосы.</summary>
    public class ColumnsCollection : IEnumerable<UltraGridColumn>
    {
        private readonly UltraGridBand m_band;
        private readonly List<UltraGridColumn> m_columns = new List<UltraGridColumn>();

        internal ColumnsCollection(UltraGridBand band)
        {
            m_band = band;
        }

        /// <summary>Число колонок.</summary>
        public int Count { get { return m_columns.Count; } }

        /// <summary>Колонка по номеру.</summary>
        public UltraGridColumn this[int index] { get { return m_columns[index]; } }

        /// <summary>Колонка по ключу.</summary>
        public UltraGridColumn this[string key]
        {
            get
            {
                int index = IndexOf(key);
                if (index < 0) throw new ArgumentException("Колонка не найдена: " + key, "key");
                return m_columns[index];
            }
        }

        /// <summary>Есть ли колонка с ключом.</summary>
        public bool Exists(string key)
        {
            return IndexOf(key) >= 0;
        }

        /// <summary>Номер колонки с ключом или -1.</summary>
        public int IndexOf(string key)
        {
            for (int i = 0; i < m_columns.Count; i++)
            {
                if (string.Equals(m_columns[i].Key, key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>Вставляет несвязанную колонку (её значения хранит сам грид).</summary>
        public UltraGridColumn Insert(int index, string key)
        {
            // Insert is the only public way to add a column in this stub; the Infragistics
            // collection also offers Add(key) for unbound columns.
            UltraGridColumn column = new UltraGridColumn(m_band, key, null);
            m_columns.Insert(index, column);
            column.VisiblePosition = -1;
            foreach (UltraGridColumn other in m_columns)
            {
                if (other != column && other.VisiblePosition >= index) other.VisiblePosition++;
            }
            column.VisiblePosition = index;
            if (m_band.Grid != null) m_band.Grid.OnColumnsChanged(m_band);
            return column;
        }

        internal void AddBound(DataColumn dataColumn)
        {
            UltraGridColumn column = new UltraGridColumn(m_band, dataColumn.ColumnName, dataColumn);
            column.VisiblePosition = m_columns.Count;
            m_columns.Add(column);
        }

        /// <summary>Колонки в порядке показа.</summary>
        internal List<UltraGridColumn> InVisibleOrder()
        {
            List<UltraGridColumn> list = new List<UltraGridColumn>(m_columns);
            list.Sort((a, b) => a.VisiblePosition != b.VisiblePosition ? a.VisiblePosition.CompareTo(b.VisiblePosition) : m_columns.IndexOf(a).CompareTo(m_columns.IndexOf(b)));
            return list;
        }

        public IEnumerator<UltraGridColumn> GetEnumerator()
        {
            return m_columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
