using System;
using System.Xml.Serialization;

namespace KSCommon.Services
{
    /// <summary>
    /// Результат подписания документов (клиентская копия серверного типа)
    /// </summary>
    [Serializable]
    [XmlType(Namespace = KSSmartService.Ns)]
    public class SignDocumentsResult : ServerResult
    {
        /// <summary>
        /// Документы, подписи которых сохранены
        /// </summary>
        public string[] SignedLinks;
    }
}
