// Stands in for Infragistics: the sort columns of a band.
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Колонки сортировки полосы, по порядку старшинства.</summary>
    public class SortedColumnsCollection
    {
        private readonly UltraGridBand m_band;
        private readonly List<UltraGridColumn> m_columns = new List<UltraGridColumn>();

        internal SortedColumnsCollection(UltraGridBand band)
        {
            m_band = band;
        }

        internal List<UltraGridColumn> Columns { get { return m_columns; } }

        /// <summary>Добавляет колонку в сортировку и сортирует строки.</summary>
        public UltraGridColumn Add(string key, bool descending)
        {
            UltraGridColumn column = m_band.Columns[key];
            SetSort(column, descending ? SortIndicator.Descending : SortIndicator.Ascending, false);
            return column;
        }

        /// <summary>Задаёт сортировку колонки; при single остальные колонки из сортировки убираются.</summary>
        internal void SetSort(UltraGridColumn column, SortIndicator indicator, bool single)
        {
            if (single)
            {
                foreach (UltraGridColumn other in m_columns)
                {
                    if (other != column) other.SetSortIndicator(SortIndicator.None);
                }
                m_columns.Clear();
            }
            m_columns.Remove(column);
            column.SetSortIndicator(indicator);
            if (indicator == SortIndicator.Ascending || indicator == SortIndicator.Descending)
            {
                m_columns.Add(column);
            }
            if (m_band.Grid != null) m_band.Grid.OnSortChanged(m_band);
        }
    }
}
