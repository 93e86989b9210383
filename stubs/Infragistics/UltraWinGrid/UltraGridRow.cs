// Stands in for Infragistics: a grid row over one DataRowView.
using System.Collections.Generic;
using System.Data;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Строка грида.</summary>
    public class UltraGridRow
    {
        private readonly RowsCollection m_parent;
        private CellsCollection m_cells;
        private ChildBandsCollection m_childBands;
        private Appearance m_appearance;
        private Appearance m_rowSelectorAppearance;
        private readonly Dictionary<UltraGridColumn, object> m_unbound = new Dictionary<UltraGridColumn, object>();
        private bool m_hidden;
        private bool m_expanded;
        private ShowExpansionIndicator m_expansionIndicator;

        internal UltraGridRow(RowsCollection parent, DataRowView listObject)
        {
            m_parent = parent;
            ListObject = listObject;
        }

        #region Свойства

        /// <summary>Полоса строки.</summary>
        public UltraGridBand Band { get { return m_parent.Band; } }

        /// <summary>Коллекция, в которой находится строка.</summary>
        public RowsCollection ParentCollection { get { return m_parent; } }

        /// <summary>Объект данных строки (DataRowView).</summary>
        public DataRowView ListObject { get; internal set; }

        /// <summary>Номер строки в её коллекции (в порядке показа).</summary>
        public int Index { get { return m_parent.IndexOf(this); } }

        /// <summary>Ячейки.</summary>
        public CellsCollection Cells { get { return m_cells ?? (m_cells = new CellsCollection(this)); } }

        /// <summary>Дочерние полосы.</summary>
        public ChildBandsCollection ChildBands { get { return m_childBands ?? (m_childBands = new ChildBandsCollection(this)); } }

        /// <summary>Скрыта ли строка.</summary>
        public bool Hidden
        {
            get { return m_hidden; }
            set { m_hidden = value; Grid.RefreshView(); }
        }

        /// <summary>Раскрыта ли строка (показаны ли дочерние строки).</summary>
        public bool Expanded
        {
            get { return m_expanded; }
            set { m_expanded = value; Grid.RefreshView(); }
        }

        /// <summary>Показ значка раскрытия.</summary>
        public ShowExpansionIndicator ExpansionIndicator
        {
            get { return m_expansionIndicator; }
            set { m_expansionIndicator = value; Grid.InvalidateView(); }
        }

        /// <summary>Выделена ли строка.</summary>
        public bool Selected
        {
            get { return Grid.IsSelected(this); }
            set { Grid.SetSelected(this, value); }
        }

        /// <summary>Пользовательские данные.</summary>
        public object Tag { get; set; }

        /// <summary>Оформление строки.</summary>
        public Appearance Appearance
        {
            get { return m_appearance ?? (m_appearance = Grid.CreateAppearance()); }
        }

        /// <summary>Оформление селектора строки.</summary>
        public Appearance RowSelectorAppearance
        {
            get { return m_rowSelectorAppearance ?? (m_rowSelectorAppearance = Grid.CreateAppearance()); }
        }

        #endregion

        #region Методы

        /// <summary>Делает строку активной.</summary>
        public void Activate()
        {
            Grid.ActiveRow = this;
        }

        /// <summary>Есть ли дочерние строки в видимых дочерних полосах.</summary>
        public bool HasChild()
        {
            foreach (UltraGridChildBand child in ChildBands.Items)
            {
                if (!child.Band.Hidden && child.HasRows) return true;
            }
            return false;
        }

        /// <summary>Сворачивает строку и все её дочерние строки.</summary>
        public void CollapseAll()
        {
            CollapseTree();
            Grid.RefreshView();
        }

        /// <summary>Удаляет строку из источника данных.</summary>
        public bool Delete(bool displayPrompt)
        {
            return Grid.DeleteRows(new[] { this }, displayPrompt);
        }

        /// <summary>Соседняя видимая строка той же коллекции.</summary>
        public UltraGridRow GetSibling(SiblingRow sibling)
        {
            List<UltraGridRow> visible = new List<UltraGridRow>();
            foreach (UltraGridRow row in m_parent)
            {
                if (!row.Hidden && !row.FilteredOut) visible.Add(row);
            }
            int index = visible.IndexOf(this);
            switch (sibling)
            {
                case SiblingRow.First:
                    return visible.Count > 0 ? visible[0] : null;
                case SiblingRow.Last:
                    return visible.Count > 0 ? visible[visible.Count - 1] : null;
                case SiblingRow.Next:
                    return index + 1 < visible.Count ? visible[index + 1] : null;
                default:
                    return index > 0 ? visible[index - 1] : null;
            }
        }

        /// <summary>Передаёт изменения строки в источник данных.</summary>
        public bool Update()
        {
            // In this stub the result is always true once CommitRow returns, unlike Infragistics,
            // where the returned value reports whether the update succeeded.
            Grid.CommitRow(this);
            return true;
        }

        #endregion

        #region Внутреннее

        internal UltraGrid Grid { get { return m_parent.Band.Grid; } }

        /// <summary>Отсеяна ли строка фильтром.</summary>
        internal bool FilteredOut { get; set; }

        /// <summary>Глубина вложенности (0 у корневых строк).</summary>
        internal int Level { get { return m_parent.ParentRow == null ? 0 : m_parent.ParentRow.Level + 1; } }

        internal Dictionary<UltraGridColumn, object> UnboundValues { get { return m_unbound; } }

        internal Appearance AppearanceIfAny { get { return m_appearance; } }

        internal Appearance RowSelectorAppearanceIfAny { get { return m_rowSelectorAppearance; } }

        internal CellsCollection CellsIfAny { get { return m_cells; } }

        /// <summary>Показывать ли значок раскрытия.</summary>
        internal bool ShowsExpansionIndicator
        {
            get
            {
                if (m_expansionIndicator == ShowExpansionIndicator.Never) return false;
                return m_expansionIndicator == ShowExpansionIndicator.Always || HasChild();
            }
        }

        internal IEnumerable<UltraGridChildBand> CreatedChildBands
        {
            get { return m_childBands == null ? new UltraGridChildBand[0] : m_childBands.Items; }
        }

        private void CollapseTree()
        {
            m_expanded = false;
            foreach (UltraGridChildBand child in CreatedChildBands)
            {
                if (child.RowsIfCreated == null) continue;
                foreach (UltraGridRow row in child.RowsIfCreated) row.CollapseTree();
            }
        }

        internal void Detach()
        {
            if (m_childBands == null) return;
            foreach (UltraGridChildBand child in m_childBands.Items) child.Detach();
        }

        #endregion
    }
}
