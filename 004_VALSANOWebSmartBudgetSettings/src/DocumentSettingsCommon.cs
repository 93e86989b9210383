using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Settings
{
    /// <summary>
    /// Общие функции настроек документов
    /// </summary>
    public static class DocumentSettingsCommon
    {
        /// <summary>
        /// Параметры загрузки настроек для текущего соединения
        /// </summary>
        public static SettingsManagerParams CreateSettingsManagerParams()
        {
            SettingsManagerParams managerParams = new SettingsManagerParams();
            managerParams.connectionString = SmartClientSettings.ConnectionString;
            return managerParams;
        }
    }
}
