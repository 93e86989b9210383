namespace VALSANO.Web.SmartBudget.Settings
{
    /// <summary>
    /// Параметры загрузки объекта настроек
    /// </summary>
    public class SettingsManagerParams
    {
        /// <summary>
        /// Строка соединения, передаваемая сервису
        /// </summary>
        public string connectionString;
    }
}
