/*
 * Deletes the documents the user picked in a document list. It validates the schema at position 0,
 * then builds the selection with Utils.EvalLinks from the comma-separated LINKS string at position
 * 2 and the single LINK at position 1. The result is passed to FormDocumentList.DeleteDocuments on
 * the form at position 4.
 */
using System;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.Classes;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Удаление документов
    /// </summary>
    [CallParameters("DOC_SCHEMA, LINK, LINKS, DOC_LIST, FORM")]
    public class DeleteDocuments : IPluginInterface
    {
        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute(params object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 5);

            DocumentSchema documentSchema = callParameters[0] as DocumentSchema;
            if (documentSchema == null)
            {
                ClientLogger.Error("Передана не инициализированная схема документа");
                MessageBox.Show("Неверные параметры вызова модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }

            // An empty LINKS string leaves links null instead of being split into a one-element
            // array holding an empty string; for example "12,15" becomes {"12","15"}.
            string strlinks = callParameters[2] as string;
            string[] links = null;
            if (!Misc.IsStringEmpty(strlinks))
                links = strlinks.Split(',');

            string link = callParameters[1] as string;
            string[] selectedlinks = Utils.EvalLinks(links, link);
            // A null result from EvalLinks counts as nothing selected, so the user is prompted and
            // nothing is deleted.
            if (selectedlinks == null)
            {
                MessageBox.Show("Выберите документы для удаления", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return null;
            }

            // The form is read only once a selection exists, and the deletion itself is left
            // entirely to the list form.
            FormDocumentList formDocumentList = callParameters[4] as FormDocumentList;
            formDocumentList.DeleteDocuments(selectedlinks);
            return null;
        }
        #endregion
    }
}
