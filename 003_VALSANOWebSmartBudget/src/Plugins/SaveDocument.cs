/*
 * Saves an open edit form locally and adds its document to the list while keeping the form open.
 * It returns false when position 0 is not a FormEdit or SaveToLocal fails. It returns true after
 * the document is added, so a caller can act on the outcome.
 */
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Сохранить документ
    /// </summary>
    [CallParameters( "FORM" )]
    public class SaveDocument : IPluginInterface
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
                MessageBox.Show( "Некорректные параметры вызова модуля сохранения.", "Ошибка сохранения.", MessageBoxButtons.OK, MessageBoxIcon.Hand );

                // A boolean is returned here instead of the null the other plugins give, which
                // lets the caller tell failure from success.
                return false ;
            }

            if ( !formEditDoc.SaveToLocal() )
            {
                MessageBox.Show( "Ошибка сохранения документа.", "Сообщение", MessageBoxButtons.OK, MessageBoxIcon.Hand );

                return false;
            }
            // The form is not closed here, unlike in ExecuteDocument.
            formEditDoc.Document.AddDocumentToList();
            return true;
        }

        #endregion
    }
}
