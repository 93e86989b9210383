using VALSANO.Web.SmartBudget.KSBase;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Печать списка документов
    /// </summary>
    [CallParameters( "" )]
    public class PrintList : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            // A placeholder that only shows a message; the call parameters are not read.
            MessageBox.Show( "Модуль печати списка документов в разработке" );
            return null;
        }
        #endregion
    }
}
