using System;
using System.Xml.Serialization;

namespace KSCommon.Services
{
    /// <summary>
    /// Результат запроса к сервису с данными (клиентская копия серверного типа):
    /// упакованный набор данных (byte[]), строка или массив строк
    /// </summary>
    [Serializable]
    [XmlType(Namespace = KSSmartService.Ns)]
    [XmlInclude(typeof(string[]))]
    public class ServerQueryResult : ServerResult
    {
        /// <summary>
        /// Данные результата
        /// </summary>
        public object Data;
    }
}
