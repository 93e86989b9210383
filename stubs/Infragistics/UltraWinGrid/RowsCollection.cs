// Stands in for Infragistics: the rows of one band under one parent, kept in step with their DataView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>
    /// Строки полосы под одной родительской строкой. Обёртки строк живут, пока жива строка
    /// данных, поэтому Tag и выделение переживают сортировку и изменения данных.
    /// </summary>
    public class RowsCollection : IEnumerable<UltraGridRow>
    {
        private readonly UltraGrid m_grid;
        private readonly UltraGridBand m_band;
        private readonly DataView m_view;
        private readonly UltraGridRow m_parentRow;
        private readonly Dictionary<DataRow, UltraGridRow> m_cache = new Dictionary<DataRow, UltraGridRow>();
        private List<UltraGridRow> m_rows = new List<UltraGridRow>();

        internal RowsCollection(UltraGrid grid, UltraGridBand band, DataView view, UltraGridRow parentRow)
        {
            m_grid = grid;
            m_band = band;
            m_view = view;
            m_parentRow = parentRow;
            if (m_view != null) m_view.ListChanged += OnListChanged;
        }

        /// <summary>Число строк.</summary>
        public int Count { get { return m_rows.Count; } }

        /// <summary>Строка по номеру.</summary>
        public UltraGridRow this[int index] { get { return m_rows[index]; } }

        /// <summary>Полоса строк.</summary>
        public UltraGridBand Band { get { return m_band; } }

        /// <summary>Число строк, прошедших фильтр.</summary>
        public int FilteredInRowCount
        {
            get { return m_rows.FindAll(r => !r.FilteredOut).Count; }
        }

        #region Внутреннее

        internal DataView View { get { return m_view; } }

        internal UltraGridRow ParentRow { get { return m_parentRow; } }

        internal int IndexOf(UltraGridRow row)
        {
            return m_rows.IndexOf(row);
        }

        internal UltraGridRow Find(DataRow dataRow)
        {
            UltraGridRow row;
            return dataRow != null && m_cache.TryGetValue(dataRow, out row) ? row : null;
        }

        /// <summary>
        /// Приводит строки к содержимому DataView: существующие обёртки сохраняются, для новых
        /// строк вызывается InitializeRow в порядке показа.
        /// </summary>
        internal void Sync()
        {
            List<UltraGridRow> rows = new List<UltraGridRow>(m_view.Count);
            List<UltraGridRow> added = new List<UltraGridRow>();
            Dictionary<DataRow, UltraGridRow> alive = new Dictionary<DataRow, UltraGridRow>();
            for (int i = 0; i < m_view.Count; i++)
            {
                DataRowView rowView = m_view[i];
                UltraGridRow row;
                if (!m_cache.TryGetValue(rowView.Row, out row))
                {
                    row = new UltraGridRow(this, rowView);
                    added.Add(row);
                }
                row.ListObject = rowView;
                alive[rowView.Row] = row;
                rows.Add(row);
            }
            foreach (KeyValuePair<DataRow, UltraGridRow> pair in m_cache)
            {
                if (!alive.ContainsKey(pair.Key)) pair.Value.Detach();
            }
            m_cache.Clear();
            foreach (KeyValuePair<DataRow, UltraGridRow> pair in alive) m_cache.Add(pair.Key, pair.Value);
            m_rows = rows;
            Sort();
            HashSet<UltraGridRow> isNew = new HashSet<UltraGridRow>(added);
            foreach (UltraGridRow row in m_rows.ToArray())
            {
                if (isNew.Contains(row)) m_grid.FireInitializeRow(row, false);
            }
        }

        /// <summary>Упорядочивает строки по колонкам сортировки полосы (устойчиво).</summary>
        internal void Sort()
        {
            List<UltraGridColumn> sorted = m_band.SortedColumns.Columns;
            if (sorted.Count == 0) return;
            List<UltraGridRow> source = m_rows;
            List<int> order = new List<int>(source.Count);
            for (int i = 0; i < source.Count; i++) order.Add(i);
            order.Sort((x, y) =>
            {
                foreach (UltraGridColumn column in sorted)
                {
                    int result = CompareValues(source[x].Cells[column].Value, source[y].Cells[column].Value);
                    if (column.SortIndicator == SortIndicator.Descending) result = -result;
                    if (result != 0) return result;
                }
                return x.CompareTo(y);
            });
            m_rows = order.ConvertAll(i => source[i]);
        }

        /// <summary>Отписывается от данных (вместе с дочерними строками).</summary>
        internal void Detach()
        {
            if (m_view != null) m_view.ListChanged -= OnListChanged;
            foreach (UltraGridRow row in m_rows) row.Detach();
        }

        private static int CompareValues(object a, object b)
        {
            bool aNull = a == null || a == DBNull.Value;
            bool bNull = b == null || b == DBNull.Value;
            if (aNull || bNull) return aNull == bNull ? 0 : aNull ? -1 : 1;
            if (a.GetType() == b.GetType() && a is IComparable) return ((IComparable)a).CompareTo(b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }

        private void OnListChanged(object sender, ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                case ListChangedType.PropertyDescriptorAdded:
                case ListChangedType.PropertyDescriptorDeleted:
                case ListChangedType.PropertyDescriptorChanged:
                    m_grid.OnSchemaChanged();
                    return;
                case ListChangedType.ItemChanged:
                    UltraGridRow row = e.NewIndex >= 0 && e.NewIndex < m_view.Count ? Find(m_view[e.NewIndex].Row) : null;
                    if (row != null)
                    {
                        // Значение, записанное в строку данных мимо ячейки, показывается и в редакторе её активной ячейки.
                        if (m_grid.ActiveCell != null && m_grid.ActiveCell.Row == row) m_grid.ShowInEditor(m_grid.ActiveCell);
                        m_grid.FireInitializeRow(row, true);
                        m_grid.InvalidateView();
                        return;
                    }
                    break;
            }
            Sync();
            m_grid.RefreshView();
        }

        #endregion

        public IEnumerator<UltraGridRow> GetEnumerator()
        {
            return m_rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
