/*
 * Reloads document data from the server for whichever form invoked it. A FormNavigator at position
 * 0 is refreshed with UpdateFromServer. Otherwise the argument must be a FormDocumentList, which
 * reloads with LoadDocumentListFromServer, and any other value shows an error.
 */
using VALSANO.Web.SmartBudget.Forms;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Client;

namespace VALSANO.Web.SmartBudget.Plugins
{
        /// <summary>
        /// Перезагрузить список документов с сервера
        /// </summary>
        [CallParameters( "FORM" )]
        public class GetServerDocumentsList : IPluginInterface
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

                // The navigator type is tested first and returns at once, so the list-form path
                // below runs only for other argument types.
                if(callParameters[0] is FormNavigator)
                {
                    FormNavigator navForm = callParameters[0] as FormNavigator;
                    navForm.UpdateFromServer();
                    return null;
                }

                FormDocumentList formDocumentList = callParameters[0] as FormDocumentList;
                if ( formDocumentList == null )
                {
                    MessageBox.Show( "Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Hand );
                    return null;
                }
                // The return value is null on every path, so the outcome of the reload is not
                // passed back to the caller.
                formDocumentList.LoadDocumentListFromServer();

                return null;
            }
            #endregion


        }
    }
