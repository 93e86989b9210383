/*
 * Prints either grid rows or a single server document, chosen by the code at position 0. The
 * selection is built through Utils.EvalLinks from LINKS at position 4 and LINK at position 1.
 * Codes starting with "dictionary" export the selected rows through the list form's
 * PrintLinesToExcel. Any other code needs one server-side link: the service is asked for the
 * document type, and either FormReport or a ReportClass report is opened. Grid checks at position
 * 2 are cleared after a successful print, and exceptions on the server path are logged and shown
 * as messages.
 */
using System;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSPrimary;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Печать документа(ов)
    /// </summary>
    [CallParameters( "CODE, LINK, GRID, FORM, LINKS" )]
    public class PrintDocument : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            PluginUtils.CheckCallParameters( callParameters, 5 );
            string code = callParameters[0] as string;

            // Without a code there is no way to choose between the two print paths, so the call
            // stops here.
            if ( Misc.IsStringEmpty( code ) )
            {
                MessageBox.Show( "Неверные параметры вызова модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );

                return null;
            }

            
            // An empty LINKS string leaves links null, while "3,8" becomes {"3","8"}.
            string strlinks = callParameters[ 4 ] as string;
            string[ ] links = null;
            if ( !Misc.IsStringEmpty( strlinks ) )
                links = strlinks.Split( ',' );


            string link = callParameters[1] as string;
            string[] selectedlinks = Utils.EvalLinks(links, link);

            // The prefix test ignores case, so "DICTIONARY_1" and "dictionary_x" both take this
            // row-export branch.
            if ( code.StartsWith( "dictionary", StringComparison.InvariantCultureIgnoreCase ) )
            {
                ClientLogger.Debug( "Печатаем записи грида" );
                // With nothing selected, this branch returns silently without any message.
                if ( selectedlinks != null && selectedlinks.Length > 0 )
                {
                    FormDocumentList formDocumentList = callParameters[3] as FormDocumentList;
                    // Checks are cleared only when the export succeeds, so after a failed export
                    // the selection remains for another try.
                    if ( !formDocumentList.PrintLinesToExcel( selectedlinks ) )
                        MessageBox.Show( "Ошибка печати", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                    else
                        GridUtilities.SetAllChecks( callParameters[2] as UltraGrid, false );
                }
                return null;
            }

            // Only the server path is wrapped in try; the dictionary branch above runs outside it.
            try
            {
                // The server path prints by the single LINK value, so an empty one stops here even
                // if LINKS has entries.
                if ( Misc.IsStringEmpty( link ) )
                {
                    MessageBox.Show( "Неверные параметры вызова модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                    return null;

                }

                // A link starting with a minus sign is treated as a document that exists only
                // locally, and it must be saved to the server before printing.
                if ( link.StartsWith( "-" ) )
                {
                    ClientLogger.Warn( string.Format( "Попытка напечатать локальный документ {0}", link ) );
                    MessageBox.Show( "Для печати, документ необходимо сохранить на сервер.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Exclamation );

                    return null;
                }
                UltraGrid grid = callParameters[2] as UltraGrid;
                if ( grid == null )
                {
                    MessageBox.Show( "Неверные параметры вызова модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                    return null;
                }

                // A false result from ShowErrMsg is taken as success, so the service is used only
                // when no error was shown for it; the same test is applied to the GetDocType
                // result.
                ServerGetResult service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if ( !CommonUtils.ShowErrMsg( service, "Ошибка печати документа. " ) )
                {
                    ServerResult serverResult = service.Service.GetDocType( code ,SmartClientSettings.ConnectionString);

                    if ( CommonUtils.ShowErrMsg( serverResult, "Ошибка печати документа. " ) )
                    {
                        ClientLogger.Error( string.Format( "Ошибка на сервисе при получении типа документа.{0}", serverResult.LogMessage ) );
                    }
                    else
                    {
                        // A null data array selects FormReport, built from the selected links
                        // joined back with commas (for example {"3","8"} gives "3,8"); otherwise
                        // entries of the array feed ReportClass.
                        string[] informations = ( serverResult as ServerQueryResult ).Data as string[];
                        if ( informations == null )
                        {
                            FormReport formReport = new FormReport( string.Join( ",", selectedlinks ), "", code );
                            // The dialog is shown only when the form reports itself correct after
                            // construction.
                            if( formReport.correct )
                            formReport.ShowDialog();
                        }
                        else
                        {
                            if ( informations[0] == null )
                            {
                                ClientLogger.Error( "Не удалось получить код отчета соответствующего документу:" + code );
                                MessageBox.Show( "Не удалось получить код отчета соответствующего документу" );
                                return null;
                            }
                            FormNewReport formNewReport = new FormNewReport();
                            // Entries 0 and 2 of the array are used here; entry 0 must be
                            // non-null, as checked just above.
                            ReportClass report = new ReportClass( formNewReport, "null", informations[0], informations[2], "excel" );
                            // The toolbar and controls are built before Draw renders the report.
                            report.getToolBar();
                            report.getReportControls();
                            report.Draw();
                        }

                        // This runs after either report path but not after a GetDocType error, so
                        // checks stay set when the type lookup fails.
                        GridUtilities.SetAllChecks( callParameters[2] as UltraGrid, false );
                    }

                }
           

            }
            catch ( System.Net.WebException webExc )
            {
                // WebException is caught before the general Exception, so network failures get the
                // descriptive message from ServiceWrapper.
                ClientLogger.Error( "Ошибка при печати документа", webExc );
                MessageBox.Show( string.Format( "Ошибка печати документа. {0}", ServiceWrapper.GetWebExceptionMessage( webExc ) ), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
            }
            catch ( Exception exc )
            {
                ClientLogger.Error( "Ошибка при печати документа", exc );
                MessageBox.Show( "Ошибка печати документа.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
            }
            return null;
        }
        #endregion
    }
}
