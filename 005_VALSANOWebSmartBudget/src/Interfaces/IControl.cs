using System.Collections.Specialized;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Interfaces {
    /// <summary>
    /// Элемент управления документа, связанный с данными
    /// </summary>
    public interface IControl : IDrawable, IDataCoordinates {
        /// <summary>
        /// Код элемента
        /// </summary>
        string ObjCode { get; }
        /// <summary>
        /// Код контрола-родителя
        /// </summary>
        string ParentCode { get; }
        /// <summary>
        /// Отображаемый текст
        /// </summary>
        string Text { get; set; }
        /// <summary>
        /// Значение
        /// </summary>
        object Value { get; set; }
        /// <summary>
        /// Сам элемент управления формы
        /// </summary>
        Control ThisControl { get; }
        /// <summary>
        /// Список контролов текущего документа
        /// </summary>
        IControlsCollection DocumentControls { get; set; }
        /// <summary>
        /// Контрол был изменен пользователем
        /// </summary>
        bool IsChanged { get; }
        /// <summary>
        /// Кэшированное значение справочника
        /// </summary>
        StringDictionary CachedValue { get; set; }
        /// <summary>
        /// Код справочника для контрола
        /// </summary>
        string DictionaryCode { get; }
        /// <summary>
        /// Дополнительные параметры справочников
        /// </summary>
        string DictionaryAddParameter { get; set; }
        /// <summary>
        /// Список обновляемых при изменении контрола полей
        /// </summary>
        string DictionaryFieldsList { get; }
        /// <summary>
        /// Список отображаемых в контроле полей
        /// </summary>
        string DictionaryColumnList { get; }
        /// <summary>
        /// Изменение значения
        /// </summary>
        event ControlHandler Changed;
    }
}
