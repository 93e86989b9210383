using System;
using System.Xml.Serialization;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// Результат запроса к сервису с данными: упакованный набор данных, строка, массив строк или байт
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(string[]))]
    public class ServerQueryResult : ServerResult
    {
        /// <summary>
        /// Конструктор для сериализации
        /// </summary>
        public ServerQueryResult()
        {
        }

        public ServerQueryResult(object data, bool success)
            : this(data, success, null, null)
        {
        }

        public ServerQueryResult(object data, bool success, string userMessage, string logMessage)
            : base(success, userMessage, logMessage)
        {
            Data = data;
        }

        /// <summary>
        /// Данные результата
        /// </summary>
        public object Data;
    }
}
