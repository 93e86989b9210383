/*
 * Sends the selected local documents to the server and then refreshes the list. It validates the
 * schema at position 0, builds the selection with Utils.EvalLinks from LINKS and LINK, and
 * requires the grid at position 3. For schemas that are not primary, it first runs
 * Document.CheckLocalDocs and lets the user cancel when problems are reported. The transfer runs
 * in the modal FormTransferDocumets dialog. If anything was saved, the list form at position 4
 * either reloads from the server or swaps in the replaced links, depending on
 * SmartClientSettings.RefreshDocumentList.
 */
using System;
using VALSANO.Web.SmartBudget.KSBase;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Classes;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Client;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Сохранить документ на сервер
    /// </summary>
    [CallParameters( "DOC_SCHEMA, LINK, LINKS, GRID, FORM, DOC_LIST" )]
    public class TransferToServer : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            PluginUtils.CheckCallParameters( callParameters, 6 );

            DocumentSchema documentSchema = callParameters[0] as DocumentSchema;
            if ( documentSchema == null )
            {
                MessageBox.Show( "Некорректный вызов модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                return null;
            }

            // An empty LINKS string stays null instead of becoming {""}; "4,9" becomes {"4","9"}.
            string strlinks = callParameters[ 2 ] as string;
            string[ ] links = null;
            if ( !Misc.IsStringEmpty( strlinks ) )
                links = strlinks.Split( ',' );


            string link = callParameters[1] as string;
            string[] selectedlinks = Utils.EvalLinks(links, link);
            // A null selection means nothing was chosen, so the user is prompted and no dialog
            // opens.
            if (selectedlinks == null)
            {
                MessageBox.Show("Выберите документы для сохранения", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return null;
            }

            UltraGrid callingGrid = callParameters[3] as UltraGrid;

            if ( callingGrid == null )
            {
                MessageBox.Show( "Некорректный вызов модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                return null;
            }


            // Primary schemas skip the local data check and go straight to the transfer dialog.
            if(!documentSchema.IsPrimaryDocumentSchema)
            {
                
                string[][][ ] errdocs = Document.CheckLocalDocs( documentSchema.ObjectProperties.Code, selectedlinks );

                // Any non-empty result only triggers a warning: any answer other than Yes cancels,
                // and Yes goes on with all selected links, including the doubtful ones.
                if ( errdocs.Length > 0 )
                {
                    if ( MessageBox.Show( " Среди выбранных для сохранения документов возможно\r\nприсутствуют документы с некорректными данными.\r\nПродолжить?",
                        "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation ) != DialogResult.Yes )
                        return null;
                }
            }

            // ShowDialog blocks until the transfer window closes, so HasSavedDocuments and
            // ReplaceLinks are read only after the transfer has finished.
            FormTransferDocumets transDlg = new FormTransferDocumets( callParameters[5] as DocumentList, documentSchema, selectedlinks);
            transDlg.ShowDialog();

            // The list is refreshed only when the dialog reports at least one saved document, and
            // a cancelled or fully failed transfer leaves it untouched.
            if ( transDlg.HasSavedDocuments )
            {
                FormDocumentList formDocList = callParameters[4] as FormDocumentList;
                if ( formDocList == null )
                {
                    MessageBox.Show( "Ошибка обновления списка документов", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                    return null;
                }

                // Either the whole list is reloaded from the server, or only the saved links are
                // replaced in place.
                if ( SmartClientSettings.RefreshDocumentList )
                    formDocList.LoadDocumentListFromServer();
                else
                    formDocList.DocList.UpdateSavedLinks( transDlg.ReplaceLinks.ToArray());
            }

            // Checks are cleared after the dialog whether or not anything was saved, but not on
            // the early-return paths above.
            GridUtilities.SetAllChecks(callingGrid, false);

            return null;
        }
        #endregion
    }
}
