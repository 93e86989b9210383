using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Settings
{
    /// <summary>
    /// Загрузчик объектов настроек: база данных доступна клиенту только через веб-сервис,
    /// поэтому объект загружается через LoadFromWebService
    /// </summary>
    public static class SettingsManager
    {
        /// <summary>
        /// Загружает объект настроек
        /// </summary>
        public static ServerResult LoadSettingsObject(IGetAbleObject getAble)
        {
            ClientLogger.Debug(string.Format("Загрузка настроек через веб-сервис [{0}]", getAble));
            return getAble.LoadFromWebService();
        }
    }
}
