using System;
using System.Xml.Serialization;

namespace KSCommon.Services
{
    /// <summary>
    /// Результат сохранения документа на сервере (клиентская копия серверного типа)
    /// </summary>
    [Serializable]
    [XmlType(Namespace = KSSmartService.Ns)]
    public class SaveDocumentResult
    {
        /// <summary>
        /// Идентификатор документа после сохранения
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Текст ошибки, если она произошла, либо пусто
        /// </summary>
        public string ErrorText { get; set; }

        /// <summary>
        /// Данные документа для кэша
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Результат контролей документа
        /// </summary>
        public ControlDocumentResult ControlDocumentResult { get; set; }

        /// <summary>
        /// Серверный шаблон
        /// </summary>
        public string Html { get; set; }
    }
}
