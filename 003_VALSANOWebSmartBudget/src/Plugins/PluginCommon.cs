/*
 * Several plugins let a document list or an open document start an action: showing primary
 * document images, signing selected documents, exporting them through PluginEod, moving candidate
 * rows between two grids of a document, and opening a chosen file in FormEDE. Each Execute checks
 * the parameter count, casts the positional parameters with as in the order its CallParameters
 * attribute names them, and on a null or unusable value shows a message box and returns null. The
 * plugins that take LINK and LINKS share one sequence: split LINKS on commas, merge it with LINK
 * through Utils.EvalLinks, reject an empty result, then reject unsaved local documents through
 * Utils.HasNegativeLinks. The real work happens in the forms and helpers each Execute opens or
 * calls, and every return statement returns null.
 */
using System;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSPrimary;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using VALSANO.Web.SmartBudget.Settings;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Функции для просмотра первичного образа документа
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOC_SCHEMA, LINK, FORM")]
    public class ViewPrimaryDocument : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) - DOC_SCHEMA
        /// (1) - LINK
        /// (2) - FORM
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            // Indices follow the attribute: 0 DOC_SCHEMA, 1 LINK, 2 FORM; LINKS is never read, so
            // only the single current link is viewed.
            PluginUtils.CheckCallParameters(callParameters, 3);
            DocumentSchema docSchema = callParameters[0] as DocumentSchema;
            if (docSchema == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string link = callParameters[1] as string;
            if (Misc.IsStringEmpty(link))
            {
                MessageBox.Show("Выделите документ для просмотра первичного образа", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            FormDocumentList dlForm;
            // For a primary-document schema the calling list form shows the link itself; any other
            // schema goes through the Document checks below and opens a separate window.
            if (docSchema.IsPrimaryDocumentSchema)
            {
                dlForm = callParameters[2] as FormDocumentList;
                dlForm.ShowPrimaryDocument(link);
            }
            else
            {
                Document doc = new Document(docSchema, link);
                // A document that is only cached or not yet saved is refused with a request to
                // save it to the server first, before any new form is built.
                if (doc.IsCached || doc.IsNewDocument)
                {
                    MessageBox.Show("Для работы с первичными документами необходимо сохранить документ на сервер", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                // The new list form opens in primary-image mode for this link and is shown
                // modelessly with Show, so Execute returns while it stays open.
                dlForm = new FormDocumentList(DocumentFormMode.DOCUMENT_MODE_PRIMARY_IMAGE, link);
                dlForm.Show();
            }

            return null;
        }
    }

    /// <summary>
    /// Плагин для подписи документов в журнале
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOC_SCHEMA, LINK, LINKS, DOC_LIST, FORM")]
    public class SignDocumentList : IPluginInterface
    {
        /// <summary>
        /// (0) - DocumentSchema
        /// (1) - LINK
        /// (2) - LINKS
        /// (3) - DOC_LIST
        /// (4) - FORM
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            // Five parameters in attribute order: 0 DOC_SCHEMA, 1 LINK, 2 LINKS, 3 DOC_LIST, 4
            // FORM.
            PluginUtils.CheckCallParameters(callParameters, 5);

            DocumentSchema docSchema = callParameters[0] as DocumentSchema;
            if (docSchema == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string strLinks = callParameters[2] as string;
            string[] selectedLinks = null;
            if (!Misc.IsStringEmpty(strLinks))
                selectedLinks = strLinks.Split(',');

            string link = callParameters[1] as string;
            // As in the other plugins, the merged array alone decides what is signed; "12,15" in
            // LINKS first splits into {"12","15"}.
            string[] links = Utils.EvalLinks(selectedLinks, link);
            if (links == null || links.Length == 0)
            {
                MessageBox.Show("Выберите документы для подписи", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            // Unsaved local documents stop the run before the DOC_LIST check and before any
            // signing form is built.
            if (Utils.HasNegativeLinks(links))
            {
                MessageBox.Show("Предварительно сохраните локальные документы на сервер", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            DocumentList documentList = callParameters[3] as DocumentList;
            if (documentList == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // создаем форму подписи
            FormCrypto crypto;
            // Primary-document schemas also pass the string[][] that documentList.GetPrimaryPaths
            // returns for these links; other schemas pass only the links and the schema code, and
            // the two constructors take their arguments in opposite order.
            if (docSchema.IsPrimaryDocumentSchema)
            {
                string[][] paths = documentList.GetPrimaryPaths(links);
                crypto = new FormCrypto(docSchema.ObjectProperties.Code, links, paths);
            }
            else
                crypto = new FormCrypto(links, docSchema.ObjectProperties.Code);
            // ShowDialog blocks until the signing form closes, and the using block then disposes
            // it.
            using (crypto)
                crypto.ShowDialog();

            // в случае подписи данных обновляем список
            if (crypto.HasSigned)
            {
                FormDocumentList dlForm = callParameters[4] as FormDocumentList;
                dlForm.LoadDocumentListFromServer();
            }
            else
                GridUtilities.SetAllChecks(documentList.Grid, false);

            return null;
        }
    }

    /// <summary>
    /// Выгрузка в Эод
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOC_SCHEMA, LINK, LINKS,DOC_LIST")]
    public class GetEodFileTxt : IPluginInterface
    {
        /// <summary>
        /// (0) - DocumentSchema
        /// (1) - LINK
        /// (2) - LINKS
        /// (3) - DOC_LIST
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            // Four parameters in attribute order: 0 DOC_SCHEMA, 1 LINK, 2 LINKS, 3 DOC_LIST.
            PluginUtils.CheckCallParameters(callParameters, 4);

            DocumentSchema docSchema = callParameters[0] as DocumentSchema;
            if (docSchema == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string strLinks = callParameters[2] as string;
            string[] selectedLinks = null;
            if (!Misc.IsStringEmpty(strLinks))
                selectedLinks = strLinks.Split(',');

            string link = callParameters[1] as string;
            string[] links = Utils.EvalLinks(selectedLinks, link);
            if (links == null || links.Length == 0)
            {
                MessageBox.Show("Выберите документы", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            if (Utils.HasNegativeLinks(links))
            {
                MessageBox.Show("Предварительно сохраните локальные документы на сервер", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            // DOC_LIST must be present for the export to go on, even though the export call below
            // does not take it.
            DocumentList documentList = callParameters[3] as DocumentList;
            if (documentList == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
         
            PluginEod eodExport = new PluginEod();
            // The selected links are joined back into one comma string, so {"12","15"} becomes
            // "12,15", and passed with the schema code and the constant 1 to PluginEod.SaveFile.
            eodExport.SaveFile(docSchema.ObjectProperties.Code, string.Join(",", links), 1);

           
            return null;
        }
    }

    /// <summary>
    /// Перенос кандидатов в мониторинг платежей при обработке журнала подготовленных к оплате документов
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class MoveCandidates : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) DOCUMENT
        /// (1) ARGS
        /// ARGS[0] sourceGrid
        /// ARGS[1] destinationGrid
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        public object Execute(object[] callParameters)
        {
            // 0 DOCUMENT, 1 ARGS; ARGS must be a string[] of exactly two control names, with the
            // source grid first.
            PluginUtils.CheckCallParameters(callParameters, 2);

            Document doc = callParameters[0] as Document;
            if (doc == null)
            {
                ClientLogger.Error("Некорректные параметры вызовы модуля - не получен документ");
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string[] arguments = callParameters[1] as string[];
            if (arguments == null || arguments.Length != 2)
            {
                ClientLogger.Error("Некорректные аргументы вызова модуля (arguments == null && arguments.Length != 2)");
                MessageBox.Show("Некорректные аргументы вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            // The string[] is passed as the format argument array, so {0} and {1} come from its
            // two elements: {"gridA","gridB"} logs "sourceGrid [gridA], destinationGrid [gridB].";
            // the length check above ensures both exist.
            ClientLogger.Debug(string.Format("Аргументы вызова: sourceGrid [{0}], destinationGrid [{1}].", arguments));

            // Both controls are looked up by name in the document; the as cast gives null when a
            // control is not a WGrid, and a null for either grid stops the move.
            WGrid sourceGrid = doc.Controls[arguments[0]] as WGrid;
            WGrid destinationGrid = doc.Controls[arguments[1]] as WGrid;
            if (sourceGrid == null || destinationGrid == null)
            {
                ClientLogger.Error(string.Format("Один из гридов [{0}, {1}] отсутсвует на форме", arguments));
                MessageBox.Show("Неверно заданы аргументы вызова модуля. Обратитесь к разарботчикам.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // The row transfer is handed to GridUtilities.MoveCandidates only after both grids
            // have resolved.
            GridUtilities.MoveCandidates(sourceGrid, destinationGrid);

            return null;
        }
    }

    /// <summary>
    /// Просмотр документа из ЕДЭ
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOC_SCHEMA, FORM")]
    public class EDELoadDocument : IPluginInterface
    {
        /// <param name="callParameters">
        /// 0 - DocumentSchema.
        /// 1 - FORM.
        /// </param>
        /// <returns>null.</returns>
        public object Execute(object[] callParameters)
        {
            // 0 DOC_SCHEMA, 1 FORM; the form is cast only when FormEDE is built and may reach it
            // as null.
            PluginUtils.CheckCallParameters(callParameters, 2);

            DocumentSchema documentSchema = callParameters[0] as DocumentSchema;
            if (documentSchema == null)
            {
                ClientLogger.Error("documentSchema == null");
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            //выбор файла
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Only one file can be picked; cancelling the dialog skips the viewer and returns
            // null.
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                string fileName = openFileDialog.FileName;

                //открытие формы
                FormEDE formEDE = new FormEDE(fileName, documentSchema, callParameters[1] as FormDocumentList);
                // FormEDE is shown modelessly, so Execute returns while the viewer stays open.
                formEDE.Show();
            }

            return null;
        }
    }
}
