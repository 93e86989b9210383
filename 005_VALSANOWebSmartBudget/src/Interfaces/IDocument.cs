using System;
using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Interfaces {
    /// <summary>
    /// Документ
    /// </summary>
    public interface IDocument {
        /// <summary>
        /// Данные документа
        /// </summary>
        DocumentData Data { get; }
        /// <summary>
        /// Элементы управления документа
        /// </summary>
        IControlsCollection Controls { get; }
        /// <summary>
        /// Схема документа
        /// </summary>
        IDocumentSchema Schema { get; }
        /// <summary>
        /// Документ сохранен локально
        /// </summary>
        bool IsCached { get; }
        object GetCurrentValue(string alias, string field);
        DateTime GetDate();
    }
}
