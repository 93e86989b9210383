using System.Collections.Generic;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Classes {
    /// <summary>
    /// Параметры вызова справочника
    /// </summary>
    public class DictionaryCallParametres {
        #region Свойства

        /// <summary>
        /// Код справочника
        /// </summary>
        public string DictionaryCode { get; set; }
        /// <summary>
        /// Поля справочника, значения которых переносятся в документ
        /// </summary>
        public string DictionaryFields { get; set; }
        /// <summary>
        /// Поля документа, в которые переносятся значения
        /// </summary>
        public string ColumnsFields { get; set; }
        /// <summary>
        /// Код документа для настройки ссылок
        /// </summary>
        public string ReferenceDocCode { get; set; }
        /// <summary>
        /// Значение для поиска
        /// </summary>
        public string Value { get; set; }
        public string sField { get; set; }
        public string sFrom { get; set; }
        public string sWhere { get; set; }
        /// <summary>
        /// Документ, из которого вызван справочник
        /// </summary>
        public IDocument Doc { get; set; }
        /// <summary>
        /// Условие отбора на клиенте
        /// </summary>
        public ParamRecord ConditionClient { get; set; }
        /// <summary>
        /// Маска настройки ссылок
        /// </summary>
        public long RefNastrMask { get; set; }
        /// <summary>
        /// Фильтровать по бюджетной классификации
        /// </summary>
        public bool FilterBk { get; set; }
        /// <summary>
        /// Множественный выбор
        /// </summary>
        public bool MultiSelect { get; set; }
        /// <summary>
        /// Показывать дополнительную закладку
        /// </summary>
        public bool ShowAdditionalTab { get; set; }
        /// <summary>
        /// Аргументы вызова макроса
        /// </summary>
        public IDictionary<string, ParamRecord> CallArguments { get; set; }

        #endregion
    }
}
