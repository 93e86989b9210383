using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Запуск браузера локального состояния документов
    /// </summary>
    [CallParameters( "" )]
    public class ExecLS : IPluginInterface
    {

        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {

            // The "ACC_STATE" code is passed to FormState as is; the form is shown modeless, so
            // Execute returns at once and the form owns its own lifetime.
            FormState state = new FormState("ACC_STATE");
            state.Show();
            return null;
        }
        #endregion
    }
}
