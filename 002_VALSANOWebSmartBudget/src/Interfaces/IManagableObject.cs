using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Interfaces
{
    /// <summary>
    /// Объект, загружаемый менеджером объектов (ObjectManager) из файлового кэша или с веб-сервиса
    /// </summary>
    public interface IManagableObject
    {
        /// <summary>
        /// Параметры загрузки и результат последней загрузки
        /// </summary>
        ObjectManagerParams ManagerParams { get; }

        /// <summary>
        /// Загрузка из файла кэша (ManagerParams.fileName)
        /// </summary>
        object GetFromFileCache();

        /// <summary>
        /// Загрузка с веб-сервиса
        /// </summary>
        object GetFromWebService(global::KSCommon.Services.KSSmartService service);
    }
}
