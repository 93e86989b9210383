// Stands in for Infragistics: grid behaviour and look settings of the layout or of one band (a band's value wins when set).
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Настройки поведения и вида (уровень раскладки или полосы).</summary>
    public class UltraGridOverride
    {
        private AllowAddNew m_allowAddNew;
        private DefaultableBoolean m_allowDelete;
        private DefaultableBoolean m_allowRowFiltering;
        private DefaultableBoolean m_allowUpdate;
        private CellClickAction m_cellClickAction;
        private FilterOperatorDefaultValue m_filterOperator;
        private FilterUIType m_filterUIType;
        private HeaderClickAction m_headerClickAction;
        private SelectType m_selectTypeRow;
        private DefaultableBoolean m_rowSelectors;
        private Appearance m_cellAppearance;
        private Appearance m_headerAppearance;
        private Appearance m_rowAppearance;
        private Appearance m_rowSelectorAppearance;
        private Appearance m_selectedRowAppearance;

        /// <summary>Изменение настройки, влияющей на грид.</summary>
        internal event EventHandler Changed;

        #region Поведение

        /// <summary>Добавление строк.</summary>
        public AllowAddNew AllowAddNew { get { return m_allowAddNew; } set { Set(ref m_allowAddNew, value); } }

        /// <summary>Удаление строк.</summary>
        public DefaultableBoolean AllowDelete { get { return m_allowDelete; } set { Set(ref m_allowDelete, value); } }

        /// <summary>Фильтрация строк.</summary>
        public DefaultableBoolean AllowRowFiltering { get { return m_allowRowFiltering; } set { Set(ref m_allowRowFiltering, value); } }

        /// <summary>Изменение значений.</summary>
        public DefaultableBoolean AllowUpdate { get { return m_allowUpdate; } set { Set(ref m_allowUpdate, value); } }

        /// <summary>Действие при щелчке по ячейке.</summary>
        public CellClickAction CellClickAction { get { return m_cellClickAction; } set { Set(ref m_cellClickAction, value); } }

        /// <summary>Оператор строки фильтра.</summary>
        public FilterOperatorDefaultValue FilterOperatorDefaultValue { get { return m_filterOperator; } set { Set(ref m_filterOperator, value); } }

        /// <summary>Вид фильтра.</summary>
        public FilterUIType FilterUIType { get { return m_filterUIType; } set { Set(ref m_filterUIType, value); } }

        /// <summary>Действие при щелчке по заголовку.</summary>
        public HeaderClickAction HeaderClickAction { get { return m_headerClickAction; } set { Set(ref m_headerClickAction, value); } }

        /// <summary>Режим выделения строк.</summary>
        public SelectType SelectTypeRow { get { return m_selectTypeRow; } set { Set(ref m_selectTypeRow, value); } }

        /// <summary>Показ селекторов строк.</summary>
        public DefaultableBoolean RowSelectors { get { return m_rowSelectors; } set { Set(ref m_rowSelectors, value); } }

        /// <summary>Когда применяется фильтр (фильтр применяется при каждом изменении).</summary>
        public FilterEvaluationTrigger FilterEvaluationTrigger { get; set; }

        /// <summary>Кнопки очистки фильтра (показывается кнопка очистки строки фильтра).</summary>
        public FilterClearButtonLocation FilterClearButtonLocation { get; set; }

        #endregion

        #region Оформление

        /// <summary>Оформление ячеек.</summary>
        public Appearance CellAppearance { get { return m_cellAppearance; } set { SetAppearance(ref m_cellAppearance, value); } }

        /// <summary>Оформление заголовков.</summary>
        public Appearance HeaderAppearance { get { return m_headerAppearance; } set { SetAppearance(ref m_headerAppearance, value); } }

        /// <summary>Оформление строк.</summary>
        public Appearance RowAppearance { get { return m_rowAppearance; } set { SetAppearance(ref m_rowAppearance, value); } }

        /// <summary>Оформление селекторов строк.</summary>
        public Appearance RowSelectorAppearance { get { return m_rowSelectorAppearance; } set { SetAppearance(ref m_rowSelectorAppearance, value); } }

        /// <summary>Оформление выделенных строк.</summary>
        public Appearance SelectedRowAppearance { get { return m_selectedRowAppearance; } set { SetAppearance(ref m_selectedRowAppearance, value); } }

        /// <summary>Оформление области карточек (хранится).</summary>
        public Appearance CardAreaAppearance { get; set; }

        /// <summary>Группировка (хранится).</summary>
        public DefaultableBoolean AllowGroupBy { get; set; }

        /// <summary>Итоги по строкам (хранится).</summary>
        public AllowRowSummaries AllowRowSummaries { get; set; }

        /// <summary>Вид заголовка селекторов (хранится).</summary>
        public RowSelectorHeaderStyle RowSelectorHeaderStyle { get; set; }

        /// <summary>Выделение колонок (хранится).</summary>
        public SelectType SelectTypeCol { get; set; }

        /// <summary>Области итогов (хранится).</summary>
        public SummaryDisplayAreas SummaryDisplayArea { get; set; }

        #endregion

        private void Set<T>(ref T field, T value)
        {
            field = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void SetAppearance(ref Appearance field, Appearance value)
        {
            if (field != null) field.Changed -= OnAppearanceChanged;
            field = value;
            if (field != null) field.Changed += OnAppearanceChanged;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void OnAppearanceChanged(object sender, EventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
