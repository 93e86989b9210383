using System.Xml.Serialization;

namespace KSCommon.EntityClasses
{
    /// <summary>
    /// Результат проверки соединения с SQL-сервером (клиентская копия серверного типа):
    /// SUCCESS, LOGIN FAILED или FAILED и текст ошибки
    /// </summary>
    [XmlType(Namespace = global::KSCommon.Services.KSSmartService.Ns)]
    public struct SqlConnectResultTransferObject
    {
        public string Result;
        public string ErrorMessage;
    }
}
