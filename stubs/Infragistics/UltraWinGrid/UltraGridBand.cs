// Stands in for Infragistics: a band - the rows of one table (the root table or a child table of a DataRelation).
using System.Collections.Generic;
using System.Data;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Полоса грида: строки одной таблицы.</summary>
    public class UltraGridBand
    {
        private readonly UltraGrid m_grid;
        private readonly string m_key;
        private readonly ColumnsCollection m_columns;
        private readonly SortedColumnsCollection m_sortedColumns;
        private readonly UltraGridOverride m_override = new UltraGridOverride();
        private readonly List<UltraGridBand> m_childBands = new List<UltraGridBand>();
        private bool m_hidden;
        private bool m_colHeadersVisible = true;

        /// <summary>Полоса, заданная в дизайнере.</summary>
        public UltraGridBand(string key, int parentIndex)
        {
            m_key = key;
            m_columns = new ColumnsCollection(this);
            m_sortedColumns = new SortedColumnsCollection(this);
        }

        internal UltraGridBand(UltraGrid grid, string key, DataTable table, DataRelation parentRelation, UltraGridBand parentBand, int index)
            : this(key, parentBand == null ? -1 : parentBand.Index)
        {
            m_grid = grid;
            Table = table;
            ParentRelation = parentRelation;
            ParentBand = parentBand;
            Index = index;
            foreach (DataColumn column in table.Columns)
            {
                m_columns.AddBound(column);
            }
            m_override.Changed += delegate { OnChanged(); };
        }

        #region Свойства

        /// <summary>Ключ: имя таблицы (корневая полоса) или связи.</summary>
        public string Key { get { return m_key; } }

        /// <summary>Номер полосы в раскладке.</summary>
        public int Index { get; private set; }

        /// <summary>Колонки.</summary>
        public ColumnsCollection Columns { get { return m_columns; } }

        /// <summary>Колонки сортировки.</summary>
        public SortedColumnsCollection SortedColumns { get { return m_sortedColumns; } }

        /// <summary>Настройки полосы.</summary>
        public UltraGridOverride Override { get { return m_override; } }

        /// <summary>Родительская полоса (null у корневой).</summary>
        public UltraGridBand ParentBand { get; private set; }

        /// <summary>Скрыта ли полоса (строки скрытой полосы не показываются).</summary>
        public bool Hidden
        {
            get { return m_hidden; }
            set { m_hidden = value; OnChanged(); }
        }

        /// <summary>Показ заголовков колонок.</summary>
        public bool ColHeadersVisible
        {
            get { return m_colHeadersVisible; }
            set { m_colHeadersVisible = value; OnChanged(); }
        }

        /// <summary>Показ заголовка полосы (хранится).</summary>
        public bool HeaderVisible { get; set; }

        #endregion

        #region Внутреннее

        internal UltraGrid Grid { get { return m_grid; } }

        internal DataTable Table { get; private set; }

        internal DataRelation ParentRelation { get; private set; }

        internal List<UltraGridBand> ChildBands { get { return m_childBands; } }

        /// <summary>Действующее значение настройки: своё, если задано, иначе раскладки.</summary>
        internal UltraGridOverride LayoutOverride
        {
            get { return m_grid.DisplayLayout.Override; }
        }

        internal DefaultableBoolean Effective(DefaultableBoolean own, DefaultableBoolean layout)
        {
            return own != DefaultableBoolean.Default ? own : layout;
        }

        internal void OnChanged()
        {
            if (m_grid != null) m_grid.OnSettingsChanged();
        }

        #endregion

        /// <summary>
        /// Добавляет новую строку в полосу (для корневой - в строки грида, иначе - в дочерние
        /// строки активной строки), делает её активной и вызывает AfterRowInsert.
        /// </summary>
        public UltraGridRow AddNew()
        {
            return m_grid.AddNewRow(this);
        }
    }
}
