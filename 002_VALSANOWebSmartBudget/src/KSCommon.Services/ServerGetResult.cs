namespace KSCommon.Services
{
    /// <summary>
    /// Результат получения прокси веб-сервиса: доступен ли сервис и сам прокси
    /// </summary>
    public class ServerGetResult : ServerResult
    {
        private KSSmartService m_service;

        public ServerGetResult(KSSmartService service, bool success, string userMessage, string logMessage)
        {
            m_service = service;
            Success = success;
            UserMessage = userMessage;
            LogMessage = logMessage;
        }

        /// <summary>
        /// Прокси веб-сервиса (null, если сервис недоступен)
        /// </summary>
        public KSSmartService Service
        {
            get { return m_service; }
        }
    }
}
