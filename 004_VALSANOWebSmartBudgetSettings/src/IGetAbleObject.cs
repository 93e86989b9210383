using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Settings
{
    /// <summary>
    /// Объект настроек, загружаемый менеджером настроек (SettingsManager)
    /// </summary>
    public interface IGetAbleObject
    {
        /// <summary>
        /// Параметры загрузки
        /// </summary>
        SettingsManagerParams ManagerParams { get; }

        /// <summary>
        /// Загрузка напрямую из базы данных
        /// </summary>
        ServerResult LoadDirect();

        /// <summary>
        /// Загрузка через веб-сервис
        /// </summary>
        ServerResult LoadFromWebService();
    }
}
