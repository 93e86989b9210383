/*
 * Saves an open edit form locally, closes it and registers its document in the list. The form at
 * position 0 must be a FormEdit. If it is not, or SaveToLocal returns false, an error is shown and
 * the form stays open with nothing added.
 */
using VALSANO.Web.SmartBudget.Forms;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Сохранить документ
    /// </summary>
    [CallParameters( "FORM" )]
    public class ExecuteDocument : IPluginInterface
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

                return null;
            }

            if ( !formEditDoc.SaveToLocal() )
            {
                MessageBox.Show( "Ошибка сохранения документа.", "Сообщение", MessageBoxButtons.OK, MessageBoxIcon.Hand );

                return null;
            }
            // The form is closed only after a successful save, and its Document is still used on
            // the next line after closing.
            formEditDoc.Close();
            // Unlike SaveDocument, which keeps the form open and returns true, this plugin returns
            // null in every case.
            formEditDoc.Document.AddDocumentToList();
            return null;
        }

        #endregion
    }
}
