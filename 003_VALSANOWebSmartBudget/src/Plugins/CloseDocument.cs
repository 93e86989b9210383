using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Закрыть документ
    /// </summary>
    [CallParameters( "FORM" )]
    public class CloseDocument : IPluginInterface
    {

        #region IPluginInterface Members
        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            PluginUtils.CheckCallParameters( callParameters, 1 );
            FormEdit formEditDoc = callParameters[0] as FormEdit;

            if ( formEditDoc == null )
            {
                MessageBox.Show( "Некорректные параметры вызова модуля закрытия.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                return null;
            }

            // Вопрос о сохранении изменений задает сама форма при закрытии
            formEditDoc.Close();
            return null;
        }

        #endregion
    }
}
