using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Classes;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Показать БК документа
    /// </summary>
    [CallParameters( "DOCUMENT, ARGS" )]
    public class ShowBK : IPluginInterface
    {

        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            PluginUtils.CheckCallParameters( callParameters, 2 );

            Document document = callParameters[0] as Document;

            if ( document == null )
            {
                MessageBox.Show( "Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                return null;
            }

            // ARGS is passed as string[]; any other type arrives as null.
            document.ShowBk( callParameters[1] as string[] );

            return null;
        }
        #endregion
    }
}
