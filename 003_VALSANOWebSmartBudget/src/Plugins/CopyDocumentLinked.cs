/*
 * Copies the document picked in a document list as a linked copy. The link string comes from
 * position 1 and the list form from position 0. If either is missing, a message is shown and
 * nothing happens. Otherwise the link goes to FormDocumentList.CopyDocument with the second
 * argument true.
 */
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Создать документ на основе
    /// </summary>
    [CallParameters( "FORM, LINK, DOC_SCHEMA" )]
    public class CopyDocumentLinked : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            // The caller supplies at least three arguments in the order FORM, LINK, DOC_SCHEMA
            // declared by the attribute, and the check runs before any index is read.
            PluginUtils.CheckCallParameters( callParameters, 3 );

            string selectedlinks = callParameters[1] as string;
            // An empty selection is not treated as an error: an information icon is shown and
            // nothing is copied.
            if ( Misc.IsStringEmpty( selectedlinks ) )
            {
                MessageBox.Show( "Выберите документ для копирования.", "Сообщение.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
                return null;
            }

            FormDocumentList formDocumentList = callParameters[0] as FormDocumentList;
            // The form is checked after the link, so when both are missing the user sees only the
            // selection prompt.
            if ( formDocumentList == null )
            {
                ClientLogger.Error( "Передана не инициализированная форма списка документов" );
                MessageBox.Show( "Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                return null;
            }

            // The value true is what separates this plugin from CopyDocuments, which makes the
            // same call with false.
            formDocumentList.CopyDocument( selectedlinks, true );
            return null;
        }

        #endregion
    }
}
