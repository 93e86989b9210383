// Stands in for Infragistics: the Infragistics.Win.UltraWinGrid enumerations the client uses.
using System;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Редактор ячеек колонки.</summary>
    public enum ColumnStyle { Default, Edit, DropDownList, Date, CheckBox, Double }

    /// <summary>Действие при щелчке по ячейке.</summary>
    public enum CellClickAction { Default, Edit, RowSelect, CellSelect }

    /// <summary>Подгонка ширины колонок.</summary>
    public enum AutoFitStyle { None, ResizeAllColumns }

    /// <summary>Соседняя видимая колонка.</summary>
    public enum VisibleRelation { First, Last, Next, Previous }

    /// <summary>Разрешение добавлять строки.</summary>
    public enum AllowAddNew { Default, Yes, No }

    /// <summary>Разделы раскладки для сохранения и загрузки.</summary>
    [Flags]
    public enum PropertyCategories { None = 0, General = 1, Bands = 2, ColScrollRegions = 4, RowScrollRegions = 8, All = 15 }

    /// <summary>Показ значка раскрытия строки.</summary>
    public enum ShowExpansionIndicator { Default, Always, Never }

    /// <summary>Итоги по строкам (хранится).</summary>
    public enum AllowRowSummaries { Default, False, True, BasedOnDataType }

    /// <summary>Режим выделения.</summary>
    public enum SelectType { Default, None, Single, Extended, ExtendedAutoDrag }

    /// <summary>Где показываются кнопки очистки фильтра.</summary>
    public enum FilterClearButtonLocation { Default, Row, Cell, RowAndCell, Hidden }

    /// <summary>Когда применяется фильтр.</summary>
    public enum FilterEvaluationTrigger { Default, OnCellValueChange, OnLeaveCell }

    /// <summary>Оператор строки фильтра по умолчанию.</summary>
    public enum FilterOperatorDefaultValue { Default, Equals, Contains, StartsWith }

    /// <summary>Вид интерфейса фильтра.</summary>
    public enum FilterUIType { Default, HeaderIcons, FilterRow }

    /// <summary>Соседняя строка.</summary>
    public enum SiblingRow { First, Last, Next, Previous }

    /// <summary>Действие грида.</summary>
    public enum UltraGridAction { EnterEditMode, ExitEditMode }

    /// <summary>Вид представления полос (хранится).</summary>
    public enum ViewStyleBand { Vertical, Horizontal, OutlookGroupBy }

    /// <summary>Доступность ячейки.</summary>
    public enum Activation { AllowEdit, ActivateOnly, NoEdit, Disabled }

    /// <summary>Вид панели добавления (хранится).</summary>
    public enum AddNewBoxStyle { Full, Compact }

    /// <summary>Отображение редактора в ячейке (хранится).</summary>
    public enum CellDisplayStyle { Default, FullEditorDisplay, FormattedText, PlainText }

    /// <summary>Действие при щелчке по заголовку колонки.</summary>
    public enum HeaderClickAction { Default, Select, SortSingle, SortMulti }

    /// <summary>Вид заголовка селекторов строк (хранится).</summary>
    public enum RowSelectorHeaderStyle { Default, None, SeparateElement, ColumnChooserButton, ColumnChooserButtonFixedSize }

    /// <summary>Граница прокрутки (хранится).</summary>
    public enum ScrollBounds { ScrollToLastItem, ScrollToFill }

    /// <summary>Стиль прокрутки (хранится).</summary>
    public enum ScrollStyle { Deferred, Immediate }

    /// <summary>Направление сортировки колонки.</summary>
    public enum SortIndicator { Default, None, Ascending, Descending }

    /// <summary>Области итогов (хранится).</summary>
    [Flags]
    public enum SummaryDisplayAreas { None = 0, Top = 1, Bottom = 2, Default = 4 }

    /// <summary>Когда изменения передаются источнику данных (хранится).</summary>
    public enum UpdateMode { OnRowChange, OnCellChange, OnUpdate, OnRowChangeOrLostFocus, OnCellChangeOrLostFocus }
}
