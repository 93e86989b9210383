using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Настройки системы
    /// </summary>
    [CallParameters( "" )]
    public class Settings : IPluginInterface
    {

        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {

            // ShowDialog blocks until the settings form closes, unlike the modeless forms opened
            // by other plugins.
            FormSettings settingsForm = new FormSettings();
            settingsForm.ShowDialog();
            return null;
        }
        #endregion
    }
}
