using System;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// Результат подписания документов: общий успех и идентификаторы документов, подписи которых сохранены
    /// </summary>
    [Serializable]
    public class SignDocumentsResult : ServerResult
    {
        /// <summary>
        /// Конструктор для сериализации
        /// </summary>
        public SignDocumentsResult()
        {
        }

        public SignDocumentsResult(string[] signedLinks, bool success, string userMessage, string logMessage)
            : base(success, userMessage, logMessage)
        {
            SignedLinks = signedLinks;
        }

        /// <summary>
        /// Документы, подписи которых сохранены
        /// </summary>
        public string[] SignedLinks;
    }
}
