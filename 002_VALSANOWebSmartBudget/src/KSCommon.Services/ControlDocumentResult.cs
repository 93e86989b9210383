using System;
using System.Xml.Serialization;

namespace KSCommon.Services
{
    /// <summary>
    /// Результат контролей документа при сохранении (клиентская копия серверного типа)
    /// </summary>
    [Serializable]
    [XmlType(Namespace = KSSmartService.Ns)]
    public class ControlDocumentResult
    {
        /// <summary>
        /// Состояние контроля
        /// </summary>
        public int? State { get; set; }

        /// <summary>
        /// Сообщение контроля
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Серверный шаблон окна
        /// </summary>
        public string Html { get; set; }
    }
}
