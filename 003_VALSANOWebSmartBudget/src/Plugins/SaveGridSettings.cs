using VALSANO.Web.SmartBudget.KSBase;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Сохранить настройки грида
    /// </summary>
    [CallParameters("GRID,CODE")]
    public class SaveGridSettings : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters( callParameters, 2 );
            // The CODE string is the key the grid layout is saved under; a non-string value
            // arrives as null.
            GridSettings.SaveGridSettings(callParameters[0] as UltraGrid, callParameters[1] as string);
            return null;
        }
        #endregion
    }
}
