using System;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// Результат вызова сервиса: успех, сообщение пользователю и сообщение для лога
    /// </summary>
    [Serializable]
    public class ServerResult
    {
        /// <summary>
        /// Конструктор для сериализации
        /// </summary>
        public ServerResult()
        {
        }

        public ServerResult(bool success, string userMessage, string logMessage)
        {
            Success = success;
            UserMessage = userMessage;
            LogMessage = logMessage;
        }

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
