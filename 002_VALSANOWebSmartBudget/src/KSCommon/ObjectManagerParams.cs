using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Параметры загрузки управляемого объекта и результат последней загрузки
    /// </summary>
    public class ObjectManagerParams
    {
        /// <summary>
        /// Строка соединения, передаваемая сервису
        /// </summary>
        public string connectionString;

        /// <summary>
        /// Файл кэша объекта
        /// </summary>
        public string fileName;

        /// <summary>
        /// Загружать с сервиса, минуя кэш
        /// </summary>
        public bool isDownloadForced;

        /// <summary>
        /// Записывать полученный с сервиса объект в кэш
        /// </summary>
        public bool isCacheable = true;

        /// <summary>
        /// Аргументы вызова сервиса
        /// </summary>
        public string[] operationArguments;

        /// <summary>
        /// Результат последней загрузки
        /// </summary>
        public ServerResult Result;

        /// <summary>
        /// Текст окна ожидания загрузки
        /// </summary>
        public string ProgressMessage;
    }
}
