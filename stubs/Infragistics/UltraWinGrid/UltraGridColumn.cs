// Stands in for Infragistics: a grid column (bound to a DataColumn, or unbound with values kept by the grid).
using System;
using System.Collections.Generic;
using System.Data;
using Infragistics.Shared;
using Infragistics.Win.UltraWinMaskedEdit;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Колонка грида.</summary>
    public class UltraGridColumn : IKeyedSubObject
    {
        private readonly UltraGridBand m_band;
        private readonly string m_key;
        private readonly ColumnHeader m_header;
        private readonly Appearance m_cellAppearance = new Appearance();
        private bool m_hidden;
        private int m_width = 100;
        private int m_minWidth;
        private int m_maxWidth;
        private ColumnStyle m_style;
        private ValueList m_valueList;
        private CellClickAction m_cellClickAction;
        private SortIndicator m_sortIndicator;
        private string m_format;
        private IFormatProvider m_formatInfo;

        internal UltraGridColumn(UltraGridBand band, string key, DataColumn dataColumn)
        {
            m_band = band;
            m_key = key;
            DataColumn = dataColumn;
            m_header = new ColumnHeader(this, dataColumn != null ? dataColumn.Caption : key);
            PromptChar = '_';
            m_cellAppearance.Changed += delegate { OnChanged(); };
        }

        #region Свойства

        /// <summary>Ключ (имя колонки данных).</summary>
        public string Key { get { return m_key; } }

        /// <summary>Полоса колонки.</summary>
        public UltraGridBand Band { get { return m_band; } }

        /// <summary>Заголовок.</summary>
        public ColumnHeader Header { get { return m_header; } }

        /// <summary>Скрыта ли колонка.</summary>
        public bool Hidden { get { return m_hidden; } set { m_hidden = value; OnChanged(); } }

        /// <summary>Ширина в пикселях (в пределах MinWidth/MaxWidth).</summary>
        public int Width { get { return m_width; } set { m_width = Clamp(value); OnChanged(); } }

        /// <summary>Минимальная ширина (0 - нет).</summary>
        public int MinWidth { get { return m_minWidth; } set { m_minWidth = value; m_width = Clamp(m_width); OnChanged(); } }

        /// <summary>Максимальная ширина (0 - нет).</summary>
        public int MaxWidth { get { return m_maxWidth; } set { m_maxWidth = value; m_width = Clamp(m_width); OnChanged(); } }

        /// <summary>Редактор ячеек колонки.</summary>
        public ColumnStyle Style { get { return m_style; } set { m_style = value; OnChanged(); } }

        /// <summary>Список значений выпадающего списка.</summary>
        public ValueList ValueList { get { return m_valueList; } set { m_valueList = value; OnChanged(); } }

        /// <summary>Действие при щелчке (Default - по настройкам полосы/раскладки).</summary>
        public CellClickAction CellClickAction { get { return m_cellClickAction; } set { m_cellClickAction = value; OnChanged(); } }

        /// <summary>Доступность ячеек колонки.</summary>
        public Activation CellActivation { get; set; }

        /// <summary>Направление сортировки; задание сортирует строки по этой колонке.</summary>
        public SortIndicator SortIndicator
        {
            get { return m_sortIndicator; }
            set { m_band.SortedColumns.SetSort(this, value, true); }
        }

        /// <summary>Тип данных.</summary>
        public Type DataType { get { return DataColumn != null ? DataColumn.DataType : typeof(string); } }

        /// <summary>Только чтение на уровне данных.</summary>
        public bool IsReadOnly { get { return DataColumn != null && DataColumn.ReadOnly; } }

        /// <summary>Значение новых строк, добавленных через полосу.</summary>
        public object DefaultCellValue { get; set; }

        /// <summary>Формат показа значений.</summary>
        public string Format { get { return m_format; } set { m_format = value; OnChanged(); } }

        /// <summary>Поставщик формата.</summary>
        public IFormatProvider FormatInfo { get { return m_formatInfo; } set { m_formatInfo = value; OnChanged(); } }

        /// <summary>Маска ввода (значение разбирается как число или дата по типу колонки).</summary>
        public string MaskInput { get; set; }

        /// <summary>Режим маски для данных.</summary>
        public MaskMode MaskDataMode { get; set; }

        /// <summary>Режим маски для показа.</summary>
        public MaskMode MaskDisplayMode { get; set; }

        /// <summary>Символ-заполнитель маски.</summary>
        public char PromptChar { get; set; }

        /// <summary>Наибольшая длина вводимого текста (0 - без ограничения).</summary>
        public int MaxLength { get; set; }

        /// <summary>Пользовательские данные.</summary>
        public object Tag { get; set; }

        /// <summary>Оформление ячеек колонки.</summary>
        public Appearance CellAppearance { get { return m_cellAppearance; } }

        /// <summary>Отображение редактора (хранится).</summary>
        public CellDisplayStyle CellDisplayStyle { get; set; }

        #endregion

        /// <summary>Соседняя видимая колонка полосы в порядке показа.</summary>
        public UltraGridColumn GetRelatedVisibleColumn(VisibleRelation relation)
        {
            List<UltraGridColumn> visible = m_band.Columns.InVisibleOrder().FindAll(c => !c.Hidden);
            if (visible.Count == 0) return null;
            int index = visible.IndexOf(this);
            switch (relation)
            {
                case VisibleRelation.First:
                    return visible[0];
                case VisibleRelation.Last:
                    return visible[visible.Count - 1];
                case VisibleRelation.Next:
                    return index >= 0 && index + 1 < visible.Count ? visible[index + 1] : null;
                default:
                    return index > 0 ? visible[index - 1] : null;
            }
        }

        #region Внутреннее

        internal DataColumn DataColumn { get; private set; }

        /// <summary>Позиция в порядке показа.</summary>
        internal int VisiblePosition { get; set; }

        internal void SetSortIndicator(SortIndicator value)
        {
            m_sortIndicator = value;
        }

        /// <summary>Ширина, заданная пользователем в гриде (без повторного построения колонок).</summary>
        internal void SetWidthFromView(int width)
        {
            m_width = Clamp(width);
        }

        internal void OnChanged()
        {
            if (m_band.Grid != null) m_band.Grid.OnColumnsChanged(m_band);
        }

        private int Clamp(int width)
        {
            if (m_maxWidth > 0 && width > m_maxWidth) width = m_maxWidth;
            if (m_minWidth > 0 && width < m_minWidth) width = m_minWidth;
            return width;
        }

        #endregion
    }
}
