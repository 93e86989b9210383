/*
 * Copies the selected document through FormDocumentList.CopyDocument with the flag false, whereas
 * CopyDocumentLinked passes true. Only FORM and LINK are needed. The link at position 1 is checked
 * first, then the list form at position 0, and either failure shows a message and returns null.
 */
using VALSANO.Web.SmartBudget.Forms;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Копировать документы
    /// </summary>
    [CallParameters( "FORM, LINK" )]
    public class CopyDocuments : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            // Two arguments are expected, matching the two names in the attribute.
            PluginUtils.CheckCallParameters( callParameters, 2 );

            string selectedlinks = callParameters[1] as string;
            // Only a non-empty link string goes on, and it reaches CopyDocument unsplit.
            if ( Misc.IsStringEmpty( selectedlinks ) )
            {
                MessageBox.Show( "Выберите документ для копирования.", "Сообщение.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
                return null;
            }

            FormDocumentList formDocumentList = callParameters[0] as FormDocumentList;
            if ( formDocumentList == null )
            {
                ClientLogger.Error( "Передана не инициализированная форма списка документов" );
                MessageBox.Show( "Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                return null;
            }

            // The value false is the only difference from the call made by CopyDocumentLinked.
            formDocumentList.CopyDocument( selectedlinks, false );
            return null;
        }
        #endregion
    }
}
