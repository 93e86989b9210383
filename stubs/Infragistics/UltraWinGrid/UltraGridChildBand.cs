// Stands in for Infragistics: the child rows of one row in one child band.
using System.Data;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Дочерние строки строки в одной дочерней полосе (по связи DataRelation).</summary>
    public class UltraGridChildBand
    {
        private readonly UltraGridRow m_parentRow;
        private RowsCollection m_rows;

        internal UltraGridChildBand(UltraGridRow parentRow, UltraGridBand band)
        {
            m_parentRow = parentRow;
            Band = band;
        }

        /// <summary>Полоса.</summary>
        public UltraGridBand Band { get; private set; }

        /// <summary>Дочерние строки (создаются при первом обращении).</summary>
        public RowsCollection Rows
        {
            get
            {
                if (m_rows == null)
                {
                    DataView view = m_parentRow.ListObject.CreateChildView(Band.ParentRelation);
                    m_rows = new RowsCollection(Band.Grid, Band, view, m_parentRow);
                    m_rows.Sync();
                }
                return m_rows;
            }
        }

        /// <summary>Есть ли дочерние строки (без создания обёрток, если их ещё нет).</summary>
        internal bool HasRows
        {
            get
            {
                if (m_rows != null) return m_rows.Count > 0;
                DataRow row = m_parentRow.ListObject.Row;
                return row.RowState != DataRowState.Detached && row.GetChildRows(Band.ParentRelation).Length > 0;
            }
        }

        /// <summary>Дочерние строки, если они уже созданы, иначе null.</summary>
        internal RowsCollection RowsIfCreated { get { return m_rows; } }

        internal void Detach()
        {
            if (m_rows != null) m_rows.Detach();
        }
    }
}
