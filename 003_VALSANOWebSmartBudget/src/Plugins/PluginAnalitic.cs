/*
 * Two plugins act on the documents chosen in a document list and then reload that list from the
 * server. Each Execute reads its positional call parameters in the order named by its
 * CallParameters attribute. It merges the comma-separated LINKS with the single LINK through
 * Utils.EvalLinks, and stops with a message box when Utils.HasNegativeLinks reports links of
 * documents not yet saved to the server. SetAnaliticSigns passes the links and document code to a
 * modal FormAnalitics and refreshes only when that dialog returns Yes. RunAnaliticSigns calls
 * AnaliticSigns.RunSigns directly with the DOC_LIST object and refreshes after a successful
 * result. Every return statement returns null.
 */
using System;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Плагин простановки аналитических признаков
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("LINK, LINKS, FORM, CODE")]
    public class SetAnaliticSigns : IPluginInterface
    {
        /// <summary>
        /// LINK - текстовое представление ссылки выбранного документа
        /// LINKS - представление списка ссылок на документы в виде цепочки ссылок разделенных запятыми
        /// (выбранные документы)
        /// FORM - форма документа
        /// CODE - код документа
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            // The count 4 matches the four names in the attribute, and the indices read below
            // follow that order: 0 LINK, 1 LINKS, 2 FORM, 3 CODE.
            PluginUtils.CheckCallParameters(callParameters, 4);

            string strLinks = callParameters[1] as string;
            string[] selectedLinks = null;
            // An empty or null LINKS leaves selectedLinks null; otherwise "12,15" splits into
            // {"12","15"}, and a space after a comma stays in the following piece.
            if (!Misc.IsStringEmpty(strLinks))
                selectedLinks = strLinks.Split(',');

            string link = callParameters[0] as string;
            // Only the array returned here is used from now on, so its null or empty result, not
            // the raw parameters, decides whether the user is asked to choose documents.
            string[] links = Utils.EvalLinks(selectedLinks, link);
            if (links == null || links.Length == 0)
            {
                MessageBox.Show("Выберите документы", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            // This check runs before the dialog opens, so no dialog appears while the message asks
            // the user to save local documents to the server first.
            if (Utils.HasNegativeLinks(links))
            {
                MessageBox.Show("Предварительно сохраните локальные документы на сервер", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            string documentSchemaCode = callParameters[3] as string;

            // The using block disposes the dialog before the list refresh; any result other than
            // Yes, including closing the window, ends the run without refreshing.
            using (FormAnalitics formAnalitics = new FormAnalitics(documentSchemaCode, links))
            {
                if (formAnalitics.ShowDialog() != DialogResult.Yes)
                {
                    return null;
                }
            }

            // FORM is read only after the dialog has closed, so a missing or wrongly typed form is
            // reported as a list-refresh error after the dialog already finished its work.
            FormDocumentList formList = callParameters[2] as FormDocumentList;

            if (formList == null)
            {
                MessageBox.Show("Ошибка обновления списка документов", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            formList.LoadDocumentListFromServer();

            return null;
        }
    }

    /// <summary>
    /// Плагин автоматической простановки аналитических признаков
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("LINK, LINKS, FORM, DOC_LIST")]
    public class RunAnaliticSigns : IPluginInterface
    {
        /// <summary>
        /// LINK - текстовое представление ссылки выбранного документа
        /// LINKS - представление списка ссылок на документы в виде цепочки ссылок разделенных запятыми
        /// (выбранные документы)
        /// FORM - форма документа
        /// DOC_LIST DocumentList - текущий список документов
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            // Here index 3 is DOC_LIST rather than CODE, matching this class's attribute; indices
            // 0 to 2 mean the same as in SetAnaliticSigns.
            PluginUtils.CheckCallParameters(callParameters, 4);

            string strLinks = callParameters[1] as string;
            string[] selectedLinks = null;
            if (!Misc.IsStringEmpty(strLinks))
                selectedLinks = strLinks.Split(',');

            string link = callParameters[0] as string;
            string[] links = Utils.EvalLinks(selectedLinks, link);

            if (Utils.HasNegativeLinks(links))
            {
                MessageBox.Show("Предварительно сохраните локальные документы на сервер", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            // A missing DOC_LIST is both logged and shown, and stops the run before RunSigns is
            // called.
            DocumentList documentList = callParameters[3] as DocumentList;
            if (documentList == null)
            {
                ClientLogger.Error("Параметр вызов плагина [DOC_LIST] равен null");
                MessageBox.Show("Неверные параметры вызова модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            
            // The third argument is the constant false; a true return from ShowErrMsg ends the run
            // before the success message and the refresh.
            ServerResult result = AnaliticSigns.RunSigns(documentList, links, false);
            if (CommonUtils.ShowErrMsg(result, "Ошибка простановки аналитических признаков. "))
                return null;


            MessageBox.Show("Простановка аналитических признаков прошла успешно!", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // FORM is checked only after RunSigns, so a missing form leaves the run done and
            // reports only the failed list refresh.
            FormDocumentList formList = callParameters[2] as FormDocumentList;

            if (formList == null)
            {
                MessageBox.Show("Ошибка обновления списка документов", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            formList.LoadDocumentListFromServer();

            return null;
        }
    }
}
