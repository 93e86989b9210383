/*
 * Turns the selected document into a draft copy through FormDocumentList.CopyToDraft. Arguments
 * are checked in order: link at position 1, list form at position 0, then document schema at
 * position 2. The first failing check shows a message and returns null. A source whose schema
 * CommonUtils.IsDraftSchema classifies as a draft is refused, so drafts are never copied into
 * drafts.
 */
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Создать черновик документа на основе
    /// </summary>
    [CallParameters( "FORM, LINK, DOC_SCHEMA" )]
    public class CopyDocumentLinkedToDraft : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            PluginUtils.CheckCallParameters( callParameters, 3 );

            string selectedlinks = callParameters[1] as string;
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

            // The as cast yields null when position 2 holds something other than a DocumentSchema,
            // and that value is passed to IsDraftSchema unchanged.
            DocumentSchema schema = callParameters[2] as DocumentSchema;
            if ( CommonUtils.IsDraftSchema( schema ) )
            {
                // The schema code is written to the log so the refused draft type can be
                // identified.
                ClientLogger.Error( "Невозможно скопировать в черновики черновик " + schema.ObjectProperties.Code );
                MessageBox.Show( "Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                return null;
            }

            // The link string is wrapped in a one-element array because CopyToDraft takes an
            // array, and it is passed whole, without splitting on commas.
            formDocumentList.CopyToDraft(new string[] { selectedlinks }, true);
            return null;
        }

        #endregion
    }
}
