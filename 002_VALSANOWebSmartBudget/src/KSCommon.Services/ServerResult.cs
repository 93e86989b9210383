using System;
using System.Xml.Serialization;

namespace KSCommon.Services
{
    /// <summary>
    /// Результат вызова сервиса (клиентская копия серверного типа):
    /// успех, сообщение пользователю и сообщение для лога
    /// </summary>
    [Serializable]
    [XmlType(Namespace = KSSmartService.Ns)]
    public class ServerResult
    {
        /// <summary>
        /// Вызов завершился успешно
        /// </summary>
        public bool Success;

        /// <summary>
        /// Сообщение для пользователя
        /// </summary>
        public string UserMessage;

        /// <summary>
        /// Сообщение для лога
        /// </summary>
        public string LogMessage;
    }
}
