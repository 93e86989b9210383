using System;
using System.Data;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSCommon;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinGrid.ExcelExport;
using KSCommon.Services;
using System.Web.Services.Protocols;
using ICSharpCode.SharpZipLib.Zip;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Settings;


namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Добавление дополнительных проводок
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT")]
    public class AdditionalEntries : IPluginInterface
    {
        /// <summary>
        /// IPluginInterface.Execute
        /// (0) DOCUMENT - документ проводок по которому необходимо переформировать
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            // The dialog is modal, so the plug-in returns only after the postings form has closed.
            PluginUtils.CheckCallParameters(callParameters, 1);

            // получаем ссылку на документ
            Document doc = callParameters[0] as Document;
            if (doc == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            //открываем форму добавления проводок
            FormAdditionalEntries form = new FormAdditionalEntries(doc);
            form.ShowDialog();            

            return null;
        }
    }

    /// <summary>
    /// Заполнение доп. атрибута. Передается имя атрибута и значение
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class SetAddAttr : IPluginInterface
    {
        /// <summary>
        /// IPluginInterface.Execute
        /// </summary>
        /// <param name="callParameters">
        /// (0) DOCUMENT - документ в котором нужно менять доп. атрибут
        /// (1) ARGS - массив строк: имя атрибута и значение для установки
        /// </param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            // получаем ссылку на документ
            Document doc = callParameters[0] as Document;
            if (doc == null)
            {
                ClientLogger.Error("doc == null при вызове плагина SetAddAttr");
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string[] parameters = callParameters[1] as string[];
            // ARGS must hold exactly a name and a value; any other count is rejected rather than
            // partly applied.
            if (parameters == null || parameters.Length != 2)
            {
                ClientLogger.Error("Неверное число аргументов вызова плагина SetAddAttr");
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            doc.SetAddAttr(parameters[0], parameters[1]);

            return null;
        }
    }

    /// <summary>
    /// Просмотр настроек документов c CODE входящим параметром
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("CODE")]
    public class ShowDocumentSettings : IPluginInterface
    {
        /// <summary>
        /// IPluginInterface.Execute
        /// </summary>
        /// <param name="callParameters">
        /// (0) CODE - код документа
        /// </param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 1);

            string code = callParameters[0] as string;
            // A null or empty code cannot identify the settings to show, so it is treated as a bad
            // call.
            if (Misc.IsStringEmpty(code))
            {
                ClientLogger.Error("Не инициализированы или неверное количество аргументов вызова.");
                MessageBox.Show("Некорректные аргументы вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            FormDocumentSettings settingsForm = new FormDocumentSettings(code);
            settingsForm.ShowDialog();
           
            return null;
        }
    }

    /// <summary>
    /// Выгрузка списка документов в Excell
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("GRID, DOC_SCHEMA")]
    public class ExportListToExcell : IPluginInterface
    {
        /// <summary>
        /// (0) - UltraGrid
        /// (1) - DocumentSchema
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            UltraGrid grid = callParameters[0] as UltraGrid;
            if (grid == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            VALSANO.Web.SmartBudget.Classes.DocumentSchema documentSchema = callParameters[1] as VALSANO.Web.SmartBudget.Classes.DocumentSchema;
            if (documentSchema == null)
            {
                MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // диалог выбора директории для выгрузки
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            // Cancelling the folder dialog ends the export silently.
            if (folderBrowserDialog.ShowDialog() != DialogResult.OK)
            {
                return null; // пользователь нажал кнопку "Отмена"
            }

            // формирование имени выходного файла
            string fileName = string.Format("{0}\\{1}.xls", folderBrowserDialog.SelectedPath, documentSchema.ObjectProperties.Name);
            UltraGridExcelExporter exporter = new UltraGridExcelExporter();
            // Export failures are logged and reported instead of propagating into the host.
            try
            {
                exporter.Export(grid, fileName);
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка при экспорте списка документов в Excel", ex);
                MessageBox.Show("Не удалось выгрузить список документов в Excel", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }          

            return null;
        }
    }

    /// <summary>
    /// Просмотр причины браковки (LINK или LINKS)
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("LINK, LINKS")]
    public class ViewBreakReason : IPluginInterface
    {
        /// <summary>
        /// Запуск плагина. Выводит  диалог со списком документов по критерию (LINK или LINKS)
        /// </summary>
        /// <param name="callParameters">
        /// (0) LINK - текстовое представление ссылки на документ
        /// (1) LINKS - представление списка ссылок на документы в виде цепочки ссылок разделенных запятыми
        /// </param>
        /// <returns>null</returns>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            string strLinks = callParameters[1] as string;
            string[] selectedLinks = null;
            if (!Misc.IsStringEmpty(strLinks))
                selectedLinks = strLinks.Split(',');

            string link = callParameters[0] as string;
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

            // After the HasNegativeLinks check above returns early, this filter is a second guard
            // so that no local document reaches the SQL text.
            links = Utils.FilterNegativeLinks(links); // не передаем на сервер ссылки созданных документов
            if (links.Length == 0)
                return null;

            // The temporary table is dropped first if it exists, so a connection reused from an
            // earlier call starts with an empty table.
            string sql = "IF object_id('tempdb..#iia_temp_link_table') is not null DROP TABLE #iia_temp_link_table " +
                "CREATE TABLE #iia_temp_link_table (LINK int) ";
            foreach (string linkText in links)
            {
                int linkId;
                // Only values that parse as int are inlined into the batch; anything else is
                // skipped, so non-numeric text never becomes SQL. For example, "12,ab,7" gives
                // INSERTs for 12 and 7 only.
                if (!int.TryParse(linkText, out linkId))
                    continue;
                sql += string.Format("INSERT INTO #iia_temp_link_table (LINK) VALUES ({0}) ", linkId);
            }
            // Everything runs as one batch so the server procedure sees the temp table on the same
            // connection.
            sql += "exec web_temp_collection @nMode = 3, @cTable = '#iia_temp_link_table'";

            ServerResult result = CommonUtils.GetDataSet(SmartClientSettings.ConnectionString, sql);
            if (!result.Success)
            {
                // When Success is false the user has already seen the error, so nothing more is
                // shown here.
                return null; // сообщение об ошибке уже выводилось
            }
            DataSet ds = (result as ServerQueryResult).Data as DataSet;
            // The reason is expected as HTML in an htmlcode column of the first row of the first
            // table; any other shape counts as no data.
            if (ds == null || ds.Tables.Count < 1 || !ds.Tables[0].Columns.Contains("htmlcode")
                || ds.Tables[0].Rows.Count < 1)
            {
                ClientLogger.Error("Нет информации о браковке");
                return null;
            }

            // Only the first row is shown, even if the procedure returns several.
            FormPrint frm = new FormPrint(ds.Tables[0].Rows[0]["htmlcode"].ToString(), true);
            frm.ShowDialog();
            return null;
        }
    }

    /// <summary>
    /// Плагин просмотра основания
    /// (0) DocumentSchemaEx
    /// (1) object[] { string }
    ///         arg[0] "" - автоматическое определение основания
    ///                [1 - n] идентификатор основания
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class ViewBasis : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) DOCUMENT
        /// (1) ARGS
        /// ARGS[0] "" - автоматическое определение основания
        ///         [1 - n] идентификатор основания
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            // Unlike the other plug-ins, the document is not null-checked, so a wrong slot 0
            // throws at the logging line.
            Document document = callParameters[0] as Document;

            VALSANO.Web.SmartBudget.KSBase.ClientLogger.Debug("Просмотр оснований " + document.Schema.ObjectProperties.Code);

            object[] arguments = callParameters[1] as object[];
            // The same slot-count check is reused on the inner ARGS array, which must hold exactly
            // one element.
            PluginUtils.CheckCallParameters(arguments, 1);

            // The empty string mentioned in the summary asks for automatic lookup, as -1 does;
            // any other argument must parse as an integer.
            int docSchemaID = Misc.IsStringEmpty(arguments[0] as string) ? -1 : int.Parse(arguments[0].ToString());

            // если docSchemaID == -1, то определить основания по Document и DocSchema на сервере
            FormBasis basis = new FormBasis(document, docSchemaID);
            basis.ShowDialog();

            return null;
        }
    }

    /// <summary>
    /// Плагин просмотра дерева операций
    /// (0) DOCUMENT 
    /// (1) ARGS
    /// ARGS[0] — виды разрешённых операций
    /// ARGS[1] — головная операция 
    ///         Используется для обеспечения уникальности (виды операций × головные операции).
    /// ARGS[2] — бюджет (для доходов)
    /// ARGS[3] — бюджет (для расходов)
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class ViewOperationTree : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) DOCUMENT - документ для обработки
        /// (1) ARGS - параметры вызова
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            Document document = callParameters[0] as Document;
            string[] arguments = callParameters[1] as string[];

            // GetOperationNum distinguishes two outcomes: an empty string means the row has no
            // operation, which is a warning, while null means the input was unusable, which is an
            // error.
            string operationNum = OperationTree.GetOperationNum(document, arguments);
            if (operationNum == "")
            {
                ClientLogger.Debug("Операция по выбранной строке отсутствует");
                MessageBox.Show("Операция по выбранной строке отсутствует", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            if (operationNum == null)
            {
                ClientLogger.Error("Операция по выбранной строке отсутствует");
                MessageBox.Show("Некорректные данные вызова модуля.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // получаем информацию и отображаем на форме
            FormOperationTree frm = new FormOperationTree(operationNum);
            frm.ShowDialog();

            return null;
        }
    }

    /// <summary>
    /// Плагин вызова формы "Изменение операции" для дерева Операций
    /// (0) DOCUMENT 
    /// (1) ARGS
    /// ARGS[0] — виды разрешённых операций
    /// ARGS[1] — головная операция 
    ///         Используется для обеспечения уникальности (виды операций × головные операции).
    /// ARGS[2] — бюджет (для доходов)
    /// ARGS[3] — бюджет (для расходов)
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class OperationTreeChange : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) DOCUMENT - документ в котором необходимо изменить операции
        /// (1) ARGS - массив строк (операция, головная операция, бюджет для доходов, бюджет для расходов)
        /// ARGS[0] — виды разрешённых операций
        /// ARGS[1] — головная операция
        /// ARGS[2] — бюджет (для доходов)
        /// ARGS[3] — бюджет (для расходов)
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            // получаем ссылку на документ
            Document doc = callParameters[0] as Document;
            string[] arguments = callParameters[1] as string[];

            // A null document or ARGS is handed to OperationTree as it is; failure is reported
            // only through the returned false.
            if (!OperationTree.ChangeOperation(doc, arguments))
            {
                MessageBox.Show("Ошибка изменения операции", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }
    }

    /// <summary>
    /// Плагин вызова формы "Изменение операции" для выбранных в журнале документов
    /// (0) DOCUMENT 
    /// (1) ARGS
    /// ARGS[0] — виды разрешённых операций
    /// ARGS[1] — головная операция 
    ///         Используется для обеспечения уникальности (виды операций × головные операции).
    /// ARGS[2] — бюджет (для доходов)
    /// ARGS[3] — бюджет (для расходов)
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class OperationTreeChangeAll : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) DOCUMENT - документ в котором необходимо изменить операции
        /// (1) ARGS - массив строк (операция, головная операция, бюджет для доходов, бюджет для расходов)
        /// ARGS[0] — виды разрешённых операций
        /// ARGS[1] — головная операция
        /// ARGS[2] — бюджет (для доходов)
        /// ARGS[3] — бюджет (для расходов)
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            // получаем ссылку на документ
            Document doc = callParameters[0] as Document;
            string[] arguments = callParameters[1] as string[];

            // This variant works on the documents selected in the journal rather than the current
            // row, and reports through the same boolean result.
            if (!OperationTree.ChangeOperationAll(doc, arguments))
            {
                MessageBox.Show("Ошибка изменения операций", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }
    }

    /// <summary>
    /// Плагин вызова формы "Сброс операции" для дерева Операций
    /// (0) DOCUMENT 
    /// (1) ARGS
    /// ARGS[0] — виды разрешённых операций
    /// ARGS[1] — головная операция 
    ///         Используется для обеспечения уникальности (виды операций × головные операции).
    /// ARGS[2] — бюджет (для доходов)
    /// ARGS[3] — бюджет (для расходов)
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class OperationTreeReset : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) DOCUMENT - документ в котором необходимо изменить операции
        /// (1) ARGS - массив строк (операция, головная операция, бюджет для доходов, бюджет для расходов)
        /// ARGS[0] — виды разрешённых операций
        /// ARGS[1] — головная операция
        /// ARGS[2] — бюджет (для доходов)
        /// ARGS[3] — бюджет (для расходов)
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            // получаем ссылку на документ
            Document doc = callParameters[0] as Document;
            string[] arguments = callParameters[1] as string[];

            // Reset uses the same ARGS layout as change and reports failure only through the
            // returned false.
            if (!OperationTree.ResetOperation(doc, arguments))
            {
                MessageBox.Show("Ошибка изменения операции", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }
    }

    /// <summary>
    /// Плагин вызова формы "Сброс операции" для выбранных в журнале документов
    /// (0) DOCUMENT 
    /// (1) ARGS
    /// ARGS[0] — виды разрешённых операций
    /// ARGS[1] — головная операция 
    ///         Используется для обеспечения уникальности (виды операций × головные операции).
    /// ARGS[2] — бюджет (для доходов)
    /// ARGS[3] — бюджет (для расходов)
    /// </summary>
    [VALSANO.Web.SmartBudget.KSBase.CallParametersAttribute("DOCUMENT, ARGS")]
    public class OperationTreeResetAll : IPluginInterface
    {
        /// <summary>
        /// Интерфейсная ф-ия плагина
        /// (0) DOCUMENT - документ в котором необходимо изменить операции
        /// (1) ARGS - массив строк (операция, головная операция, бюджет для доходов, бюджет для расходов)
        /// ARGS[0] — виды разрешённых операций
        /// ARGS[1] — головная операция
        /// ARGS[2] — бюджет (для доходов)
        /// ARGS[3] — бюджет (для расходов)
        /// </summary>
        /// <param name="callParameters">Параметры вызова</param>
        public object Execute(object[] callParameters)
        {
            PluginUtils.CheckCallParameters(callParameters, 2);

            // получаем ссылку на документ
            Document doc = callParameters[0] as Document;
            string[] arguments = callParameters[1] as string[];

            // Reset across all selected documents; on failure it shows the same message as the
            // single reset.
            if (!OperationTree.ResetOperationAll(doc, arguments))
            {
                MessageBox.Show("Ошибка изменения операции", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }
    }
}
