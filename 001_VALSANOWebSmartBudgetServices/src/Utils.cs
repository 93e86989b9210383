using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Вспомогательные функции сервиса
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// XML-сериализация объекта (набор данных - вместе со схемой) и сжатие
        /// </summary>
        public static byte[] SerializeAndCompress(object value)
        {
            return KSZipHandler.Compress(ObjectSerializer.Serialize(value).ToArray());
        }
    }
}
