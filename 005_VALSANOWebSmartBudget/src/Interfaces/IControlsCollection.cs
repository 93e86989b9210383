using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Interfaces {
    /// <summary>
    /// Коллекция элементов управления документа
    /// </summary>
    public interface IControlsCollection : IEnumerable {
        /// <summary>
        /// Элемент по коду
        /// </summary>
        IControl this[string key] { get; }
        /// <summary>
        /// Документ, которому принадлежат элементы
        /// </summary>
        IDocument Document { get; set; }
        /// <summary>
        /// Таблицы документа
        /// </summary>
        List<IControl> DocumentGridsList { get; }
        /// <summary>
        /// Деревья документа
        /// </summary>
        List<IControl> DocumentTreeList { get; }
        /// <summary>
        /// Закладки документа
        /// </summary>
        List<IControl> DocumentTabsList { get; }
        IControl GetControl(string table, string field);
        IControl GetControlByFieldData(string table, string field);
        string GetControlValueByObjCode(string controlObjCode);
        string GetValueFromGrid(string gridCode, string fieldName);
        bool SetValueToTable(string tableCode, string fieldName, object value);
        bool CheckRequiredValues(out string message);
        void ResizeContainer(Control container);
        /// <summary>
        /// Изменение одного из элементов
        /// </summary>
        event ControlHandler ControlChanged;
    }
}
