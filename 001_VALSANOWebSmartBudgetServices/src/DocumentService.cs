/*
 * Exposes static operations over document objects in a database and on disk: reading schemas and
 * values, listing, saving, deleting, managing attached primary-document files, setting analytic
 * signs and reading a few settings. Every public method catches its own exceptions, logs them and
 * returns a ServerQueryResult or SaveDocumentResult, so callers never see an exception, only a
 * success flag and message texts. Data sets are passed back packed by Utils.SerializeAndCompress.
 * Schema and value reading share ReadDocumentTables, which names each result set of GET_DOC_VALUES
 * through GetValuesTableName. Primary-document files are stored under one application folder, and
 * names are resolved through MapPrimaryPath.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Web;
using Microsoft.ApplicationBlocks.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Сервис документов: схема, значения, сохранение, удаление, первичные документы, аналитические признаки
    /// </summary>
    public sealed class DocumentService
    {
        /// <summary>
        /// The constructor is private and every member is static, so the class is only used through
        /// its static methods.
        /// </summary>
        private DocumentService() { }

        /// <summary>
        /// Папка первичных документов в корне приложения
        /// </summary>
        private const string PRIMARY_FOLDER = "uploads";

        /// <summary>
        /// Код объекта с полями бюджетной классификации
        /// </summary>
        private const string BK_OBJECT_CODE = "BUDGET_CLASSIFICATION";

        #region Схема

        /// <summary>
        /// Схема объекта, в Data - упакованный SchemaTransferObject
        /// </summary>
        public static ServerQueryResult GetSchema(string connectionString, string objectCode)
        {
            try
            {
                Logger.Debug(string.Format("Получение схемы объекта [{0}]", objectCode));

                // Visible flag 1 gives the field tables and 0 gives the property set; the first
                // property table is then moved into the field set under the name "property". It
                // must be removed from its own DataSet first, because a DataTable can belong to
                // only one DataSet at a time.
                DataSet fields = GetObjectFieldSets(connectionString, objectCode, 1);
                DataSet propertySet = GetObjectFieldSets(connectionString, objectCode, 0);
                DataTable property = propertySet.Tables[0];
                propertySet.Tables.Remove(property);
                property.TableName = "property";
                fields.Tables.Add(property);

                // The object link comes from dbo.obj_id; an empty result and a NULL result are
                // both treated as DBNull, meaning the object is unknown.
                DataSet objectLink = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "select dbo.obj_id(@cObj) as LINK", new SqlParameter("@cObj", objectCode));
                object link = objectLink.Tables[0].Rows.Count > 0 ? objectLink.Tables[0].Rows[0][0] : DBNull.Value;
                if (link == DBNull.Value)
                {
                    // Returns a failure before any document tables are read, so an unknown code
                    // never reaches GET_DOC_VALUES.
                    return new ServerQueryResult(null, false, string.Format("Объект {0} не найден", objectCode),
                        string.Format("dbo.obj_id не нашла объект [{0}]", objectCode));
                }

                // One-row "object" table: link, code and display name. The name is the VALUE of
                // the TITLE property, or the object code itself when no property row has PROP_CODE
                // 'TITLE'.
                DataTable properties = new DataTable("object");
                properties.Columns.Add("LINK", typeof(string));
                properties.Columns.Add("CODE", typeof(string));
                properties.Columns.Add("NAME", typeof(string));
                DataRow[] title = property.Select("PROP_CODE = 'TITLE'");
                properties.Rows.Add(link.ToString(), objectCode, title.Length > 0 ? title[0]["VALUE"].ToString() : objectCode);

                SchemaTransferObject schema = new SchemaTransferObject();
                schema.ObjectFields = fields;
                schema.ObjectProperties = new DataSet("properties");
                schema.ObjectProperties.Tables.Add(properties);
                schema.DocumentValues = new DataSet("values");
                schema.SchemaTables = new DataSet("schemas");
                // A DBNull link and initial mode off read the empty document layout; passing a
                // non-null schemas set also collects a column schema table for every result set.
                ReadDocumentTables(connectionString, objectCode, DBNull.Value, false, null,
                    schema.DocumentValues, schema.SchemaTables);

                return new ServerQueryResult(Utils.SerializeAndCompress(schema), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения схемы объекта [{0}]", objectCode), ex);
                return new ServerQueryResult(null, false, "Ошибка получения схемы документа", ex.Message);
            }
        }

        /// <summary>
        /// Наборы полей объекта, в Data - упакованный набор данных
        /// </summary>
        public static ServerQueryResult GetObjectFields(string connectionString, string objectCode)
        {
            try
            {
                // Same field query as the schema's field part (visible flag 1), without
                // properties, link or values.
                return new ServerQueryResult(Utils.SerializeAndCompress(GetObjectFieldSets(connectionString, objectCode, 1)), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения полей объекта [{0}]", objectCode), ex);
                return new ServerQueryResult(null, false, "Ошибка получения полей объекта", ex.Message);
            }
        }

        /// <summary>
        /// Поля бюджетной классификации по уровням, в Data - упакованный набор данных
        /// </summary>
        public static ServerQueryResult GetBKFields(string connectionString)
        {
            try
            {
                return new ServerQueryResult(Utils.SerializeAndCompress(GetObjectFieldSets(connectionString, BK_OBJECT_CODE, 1)), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения полей бюджетной классификации", ex);
                return new ServerQueryResult(null, false, "Ошибка получения схемы бюджетной классификации", ex.Message);
            }
        }

        #endregion

        #region Значения и список

        /// <summary>
        /// Значения документа, в Data - упакованный набор данных: alias, hdr, таблицы строк
        /// </summary>
        public static ServerQueryResult GetDocumentValues(string connectionString, string documentCode, string documentLink, bool initialMode, string[] links)
        {
            try
            {
                Logger.Debug(string.Format("Получение документа [{0}, {1}]", documentCode, documentLink));
                int link;
                DataSet values = new DataSet("values");
                // A documentLink that is not an integer (null, empty or text) is sent as DBNull.
                // The links list is only joined and sent in initial mode; otherwise the parameter
                // is null. No schema tables are collected here.
                ReadDocumentTables(connectionString, documentCode,
                    int.TryParse(documentLink, out link) ? (object)link : DBNull.Value,
                    initialMode, initialMode ? Utils.JoinLinks(links) : null, values, null);
                return new ServerQueryResult(Utils.SerializeAndCompress(values), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения документа [{0}, {1}]", documentCode, documentLink), ex);
                return new ServerQueryResult(null, false, "Ошибка получения документа", ex.Message);
            }
        }

        /// <summary>
        /// Список документов по запросу из схемы, в Data - упакованный набор данных
        /// </summary>
        public static ServerQueryResult GetDocumentsList(string connectionString, string selectRecordsMethodSql)
        {
            try
            {
                Logger.Debug(string.Format("Получение списка документов [{0}]", selectRecordsMethodSql));
                // The given text is run as the command, and whatever result sets it returns are
                // packed unchanged.
                DataSet list = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, selectRecordsMethodSql);
                return new ServerQueryResult(Utils.SerializeAndCompress(list), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения списка документов [{0}]", selectRecordsMethodSql), ex);
                return new ServerQueryResult(null, false, "Ошибка получения списка документов", ex.Message);
            }
        }

        /// <summary>
        /// Дополнительные реквизиты корреспондента, в Data - упакованная таблица из одной строки
        /// </summary>
        public static ServerQueryResult SetAddAttr(string connectionString, string corrLink)
        {
            try
            {
                // A non-numeric corrLink makes int.Parse throw, which ends in the failure result
                // below.
                DataSet attributes = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "exec GET_CORR_ADD_ATTR @nCorrLink = @nCorrLink", new SqlParameter("@nCorrLink", int.Parse(corrLink)));
                if (attributes.Tables.Count == 0 || attributes.Tables[0].Rows.Count == 0)
                {
                    // No table or no row is still a success, with null Data.
                    return new ServerQueryResult(null, true);
                }
                DataTable table = attributes.Tables[0];
                // The table is detached from its DataSet so that it is packed on its own rather
                // than as part of the set.
                attributes.Tables.Remove(table);
                return new ServerQueryResult(Utils.SerializeAndCompress(table), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения дополнительных реквизитов корреспондента [{0}]", corrLink), ex);
                return new ServerQueryResult(null, false, "Ошибка получения реквизитов корреспондента", ex.Message);
            }
        }

        #endregion

        #region Сохранение

        /// <summary>
        /// Выполняет скрипт сохранения клиента (временные таблицы документа) и процедуру сохранения объекта
        /// </summary>
        public static SaveDocumentResult SaveDocument(string connectionString, string objCode, string scripts, bool passSoftControl, bool skipControl)
        {
            // The result object is created before the try block, so a failure still returns it:
            // ErrorText is set, while Link and ControlDocumentResult stay unset.
            SaveDocumentResult result = new SaveDocumentResult();
            try
            {
                Logger.Debug(string.Format("Сохранение документа [{0}]", objCode));
                // The client script runs first and fills the document's temporary tables, then
                // SAVE_DOCUMENT reads them. The two booleans are sent as 1 or 0.
                DataSet saved = ServiceQuery.ExecuteAfterScript(connectionString, scripts,
                    "exec SAVE_DOCUMENT @cObjCode = @cObjCode, @nPassSoftControl = @nPassSoftControl, @nSkipControl = @nSkipControl", null,
                    new SqlParameter("@cObjCode", objCode),
                    new SqlParameter("@nPassSoftControl", passSoftControl ? 1 : 0),
                    new SqlParameter("@nSkipControl", skipControl ? 1 : 0));

                // Only the first row of the first result is read; a missing table or row throws
                // and is reported through ErrorText. Each DBNull column maps to null, so a save
                // stopped by control can still carry a state and message without a link.
                DataRow row = saved.Tables[0].Rows[0];
                result.Link = row["link"] == DBNull.Value ? null : row["link"].ToString();
                result.ControlDocumentResult = new ControlDocumentResult();
                result.ControlDocumentResult.State = row["state"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["state"]);
                result.ControlDocumentResult.ErrorMessage = row["error_message"] == DBNull.Value ? null : row["error_message"].ToString();
                result.ControlDocumentResult.Html = row["html"] == DBNull.Value ? null : row["html"].ToString();
                Logger.Debug(string.Format("Документ [{0}] сохранен [линк: {1}, контроль: {2}]", objCode, result.Link, result.ControlDocumentResult.State));
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка сохранения документа [{0}]", objCode), ex);
                result.ErrorText = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Сохраняет и выполняет документ, в Data - упакованный набор данных (result, htmlcode)
        /// </summary>
        public static ServerQueryResult SaveExecDoc(string connectionString, string docCode, string query)
        {
            try
            {
                Logger.Debug(string.Format("Сохранение и выполнение документа [{0}]", docCode));
                // Same script-then-procedure order as SaveDocument, but the whole result of
                // SAVE_EXEC_DOC is packed and returned.
                DataSet executed = ServiceQuery.ExecuteAfterScript(connectionString, query,
                    "exec SAVE_EXEC_DOC @cDocCode = @cDocCode", null, new SqlParameter("@cDocCode", docCode));
                return new ServerQueryResult(Utils.SerializeAndCompress(executed), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка сохранения и выполнения документа [{0}]", docCode), ex);
                return new ServerQueryResult(null, false, "Ошибка сохранения документа", ex.Message);
            }
        }

        #endregion

        #region Удаление

        /// <summary>
        /// Удаляет документ запросом удаления из схемы объекта
        /// </summary>
        public static ServerQueryResult DeleteDocument(string connectionString, string objLink, string link, string deleteMethod)
        {
            try
            {
                Logger.Debug(string.Format("Удаление документа [{0}, {1}]", objLink, link));
                // A connection is opened for this single delete and disposed right after, whether
                // the delete succeeds or throws.
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    ExecuteDelete(connection, deleteMethod, objLink, link);
                }
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка удаления документа [{0}, {1}]", objLink, link), ex);
                // The user message is the fixed prefix followed by the exception text.
                return new ServerQueryResult(null, false, "Документ не удален. " + ex.Message, ex.Message);
            }
        }

        /// <summary>
        /// Удаляет документы, в Data - HTML-отчет, если удалены не все
        /// </summary>
        public static ServerQueryResult DeleteDocuments(string connectionString, string objLink, string[] links, string deleteMethod)
        {
            // The report rows and the failure count build up across the loop and decide the final
            // result.
            StringBuilder report = new StringBuilder();
            int failed = 0;
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    // One connection serves every link. A failure to open it goes to the outer
                    // catch and returns a plain failure with no report.
                    connection.Open();
                    foreach (string link in links)
                    {
                        string state = "удален";
                        // Each delete has its own try, so one failed document is logged and
                        // counted while the remaining links are still processed.
                        try
                        {
                            ExecuteDelete(connection, deleteMethod, objLink, link);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format("Ошибка удаления документа [{0}, {1}]", objLink, link), ex);
                            state = "не удален: " + ex.Message;
                            failed++;
                        }
                        // Link and state are HTML-encoded because the state can contain raw
                        // exception text. Every link gets a row, deleted or not.
                        report.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", HttpUtility.HtmlEncode(link), HttpUtility.HtmlEncode(state));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка удаления документов [{0}]", objLink), ex);
                return new ServerQueryResult(null, false, "Документы не удалены", ex.Message);
            }

            // When every delete succeeded, Data carries no report. Example: 5 links with 2
            // failures gives failed = 2, success false, the message "Не удалено документов: 2 из
            // 5" and a five-row HTML table in Data.
            if (failed == 0)
            {
                return new ServerQueryResult("", true);
            }
            string html = string.Format("<html><body><h3>Удаление документов</h3><table border=\"1\"><tr><th>Документ</th><th>Результат</th></tr>{0}</table></body></html>", report);
            return new ServerQueryResult(html, false, string.Format("Не удалено документов: {0}", failed),
                string.Format("Не удалено документов: {0} из {1}", failed, links.Length));
        }

        #endregion

        #region Первичные документы

        /// <summary>
        /// Список первичных документов документа, в Data - упакованный набор данных (link, filename, path)
        /// </summary>
        public static ServerQueryResult GetPrimaryDocumentsList(string connectionString, string servicePath, string link)
        {
            try
            {
                // The link must be an integer; otherwise int.Parse throws and the failure result
                // is returned.
                DataSet list = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "exec GET_PRIMARY_DOCUMENTS @nLink = @nLink", new SqlParameter("@nLink", int.Parse(link)));
                return new ServerQueryResult(Utils.SerializeAndCompress(list), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения списка первичных документов [{0}]", link), ex);
                return new ServerQueryResult(null, false, "Ошибка получения списка первичных документов", ex.Message);
            }
        }

        /// <summary>
        /// Файл первичного документа, в Data - его содержимое (сжатое, если просили)
        /// </summary>
        public static ServerQueryResult GetPrimaryDocument(string connectionString, string docPath, bool useCompression)
        {
            try
            {
                // Only the file-name part of docPath is used, so the file is always read directly
                // from the primary folder.
                byte[] content = File.ReadAllBytes(MapPrimaryPath(PRIMARY_FOLDER, docPath));
                // The bytes are compressed with KSZipHandler only when the caller asked for it;
                // otherwise they are returned as read.
                return new ServerQueryResult(useCompression ? KSZipHandler.Compress(content) : content, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка чтения первичного документа [{0}]", docPath), ex);
                return new ServerQueryResult(null, false, "Не удалось получить файл первичного документа", ex.Message);
            }
        }

        /// <summary>
        /// Сохраняет файл первичного документа, в Data - путь к нему на сервисе
        /// </summary>
        public static ServerQueryResult AddPrimaryDocument(string connectionString, byte[] bytes, string fileName, bool usedCompression)
        {
            try
            {
                // The stored name is a 32-hex-digit GUID, an underscore and the bare client file
                // name, so two uploads of "act.pdf" get different names and any directory part of
                // fileName is dropped.
                string serverPath = string.Format("{0}_{1}", Guid.NewGuid().ToString("N"), Path.GetFileName(fileName));
                string fullPath = MapPrimaryPath(PRIMARY_FOLDER, serverPath);
                // CreateDirectory creates the upload folder if it is absent and does nothing if it
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                // Bytes the client compressed are decompressed before writing, so the file on disk
                // always holds the plain content.
                File.WriteAllBytes(fullPath, usedCompression ? KSZipHandler.Decompress(bytes) : bytes);
                Logger.Debug(string.Format("Первичный документ [{0}] сохранен [{1}]", fileName, fullPath));
                // Returns only the generated name; it is the docPath that GetPrimaryDocument later
                // maps back to the same folder.
                return new ServerQueryResult(serverPath, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка сохранения первичного документа [{0}]", fileName), ex);
                return new ServerQueryResult(null, false, "Не удалось сохранить первичный документ", ex.Message);
            }
        }

        /// <summary>
        /// Удаляет первичные документы документа и их файлы
        /// </summary>
        public static ServerQueryResult RemovePrimaryDocuments(string connectionString, string servicePath, string docLink, string links)
        {
            try
            {
                // The comma-separated links string is split and rejoined through Utils.JoinLinks.
                // The procedure returns the removed rows, whose "path" column names the files to
                // delete.
                DataSet removed = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "exec REMOVE_PRIMARY_DOCUMENTS @nDocLink = @nDocLink, @cLinks = @cLinks",
                    new SqlParameter("@nDocLink", int.Parse(docLink)),
                    new SqlParameter("@cLinks", Utils.JoinLinks(links.Split(','))));
                // An empty servicePath falls back to the default primary folder.
                string folder = Misc.IsStringEmpty(servicePath) ? PRIMARY_FOLDER : servicePath;
                // Files are deleted only after the database call succeeds; a file that is already
                // gone is skipped without error.
                if (removed.Tables.Count > 0)
                {
                    foreach (DataRow row in removed.Tables[0].Rows)
                    {
                        string fullPath = MapPrimaryPath(folder, row["path"].ToString());
                        if (File.Exists(fullPath)) File.Delete(fullPath);
                    }
                }
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка удаления первичных документов [{0}: {1}]", docLink, links), ex);
                return new ServerQueryResult(null, false, "Ошибка удаления первичных документов", ex.Message);
            }
        }

        #endregion

        #region Аналитические признаки

        /// <summary>
        /// Значения аналитических признаков документов, в Data - упакованный набор данных
        /// </summary>
        public static ServerQueryResult GetDocsSigns(string connectionString, string docCode, string[] links)
        {
            try
            {
                // Mode 0 with the document code, and no sign or value; the returned data set is
                // packed for the caller.
                DataSet signs = ExecuteDocsSigns(connectionString, 0, docCode, links, null, null);
                return new ServerQueryResult(Utils.SerializeAndCompress(signs), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения аналитических признаков", ex);
                return new ServerQueryResult(null, false, "Ошибка получения аналитических признаков", ex.Message);
            }
        }

        /// <summary>
        /// Проставляет признаки документам: каждый элемент checks - пара {код признака, значение}
        /// </summary>
        public static ServerQueryResult SetDocsSigns(string connectionString, string docCode, string[] links, string[][] checks)
        {
            try
            {
                // Each pair makes its own mode 1 call, with check[0] as the sign code and check[1]
                // as the value. Calls are separate, so pairs processed before a failing one stay
                // applied, and a pair shorter than two elements throws at the index.
                foreach (string[] check in checks)
                {
                    ExecuteDocsSigns(connectionString, 1, docCode, links, check[0], check[1]);
                }
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка сохранения аналитических признаков", ex);
                return new ServerQueryResult(null, false, "Ошибка сохранения аналитических признаков", ex.Message);
            }
        }

        /// <summary>
        /// Автоматическая простановка признаков документам или ее откат
        /// </summary>
        public static ServerQueryResult AutoSetDocsSigns(string connectionString, string[] links, bool modeUndo)
        {
            try
            {
                // Mode 3 when undoing and 2 otherwise; no document code, sign or value is sent.
                ExecuteDocsSigns(connectionString, modeUndo ? 3 : 2, null, links, null, null);
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка автоматической простановки аналитических признаков", ex);
                return new ServerQueryResult(null, false, "Ошибка автоматической простановки аналитических признаков", ex.Message);
            }
        }

        /// <summary>
        /// Сбрасывает признаки документов
        /// </summary>
        public static ServerQueryResult ResetDocsSigns(string connectionString, string[] links)
        {
            try
            {
                // Mode 4, with only the links sent.
                ExecuteDocsSigns(connectionString, 4, null, links, null, null);
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка сброса аналитических признаков", ex);
                return new ServerQueryResult(null, false, "Ошибка сброса аналитических признаков", ex.Message);
            }
        }

        #endregion

        #region Причины отказа, подпись

        /// <summary>
        /// Причины отказа по документам, в Data - упакованный набор данных (htmlcode)
        /// </summary>
        public static ServerQueryResult GetBreakReasons(string connectionString, string[] links)
        {
            try
            {
                // One batch creates a temporary table, fills it with one parameterised insert per
                // link and then calls the procedure, so the table exists within the same session
                // as the call. Example: links "7" and "9" add inserts of @p0 = 7 and @p1 = 9.
                StringBuilder command = new StringBuilder("create table #iia_temp_link_table (LINK int)");
                SqlParameter[] parameters = new SqlParameter[links.Length];
                for (int i = 0; i < links.Length; i++)
                {
                    command.AppendFormat(" insert into #iia_temp_link_table (LINK) values (@p{0})", i);
                    // A non-numeric link makes int.Parse throw before the batch is sent, so
                    // nothing reaches the database.
                    parameters[i] = new SqlParameter("@p" + i, int.Parse(links[i]));
                }
                // The procedure receives the temporary table's name as text and reads the links
                // from it.
                command.Append(" exec web_temp_collection @nMode = 3, @cTable = '#iia_temp_link_table'");
                DataSet reasons = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, command.ToString(), parameters);
                return new ServerQueryResult(Utils.SerializeAndCompress(reasons), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения причин отказа", ex);
                return new ServerQueryResult(null, false, "Ошибка получения причин отказа", ex.Message);
            }
        }

        /// <summary>
        /// Используется ли подпись документов, в Data - bool
        /// </summary>
        public static ServerQueryResult IsUseSigning(string connectionString)
        {
            try
            {
                DataSet value = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "exec get_val_1 'SYSTEM', 'USE_SIGNING', NULL");
                // True only when a first row exists and its "value", trimmed, equals "1". No
                // table, no row or any other value gives false.
                bool useSigning = value.Tables.Count > 0 && value.Tables[0].Rows.Count > 0
                                  && value.Tables[0].Rows[0]["value"].ToString().Trim() == "1";
                return new ServerQueryResult(useSigning, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения признака подписи документов", ex);
                return new ServerQueryResult(null, false, "Ошибка получения настроек подписи", ex.Message);
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Наборы полей объекта процедурой GET_OBJECT_FIELDS (0 - свойства, 1 - поля)
        /// </summary>
        private static DataSet GetObjectFieldSets(string connectionString, string objectCode, int visible)
        {
            // Shared by the schema and field methods: the visible flag selects properties (0) or
            // fields (1), and all result sets come back in one DataSet.
            return SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                "exec GET_OBJECT_FIELDS @cObj = @cObj, @nVisible = @nVisible",
                new SqlParameter("@cObj", objectCode), new SqlParameter("@nVisible", visible));
        }

        /// <summary>
        /// Читает таблицы значений документа процедурой GET_DOC_VALUES. Первая выборка - alias,
        /// i-я строка alias (CHILD_TABLE) называет (i+1)-ю выборку. В schemas - схемы выборок в том же порядке.
        /// </summary>
        private static void ReadDocumentTables(string connectionString, string objectCode, object link, bool initialMode, string links,
                                               DataSet values, DataSet schemas)
        {
            // A data reader is used rather than SqlHelper.ExecuteDataset so that each result set
            // can be named as it arrives and its column schema captured at the same time.
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(
                "exec GET_DOC_VALUES @cObjCode = @cObjCode, @nLink = @nLink, @nInitial = @nInitial, @cLinks = @cLinks", connection))
            {
                command.CommandTimeout = SqlHelper.SqlCommandTimeout;
                command.Parameters.Add(new SqlParameter("@cObjCode", objectCode));
                // The parameter is typed as Int explicitly, so a DBNull link is still sent with
                // the right type.
                command.Parameters.Add(new SqlParameter("@nLink", SqlDbType.Int) { Value = link });
                command.Parameters.Add(new SqlParameter("@nInitial", initialMode ? 1 : 0));
                // Size -1 is varchar(max); null links are sent as DBNull.
                command.Parameters.Add(new SqlParameter("@cLinks", SqlDbType.VarChar, -1) { Value = (object)links ?? DBNull.Value });
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // The do-while loop handles the first result set before calling NextResult,
                    // and every result set becomes one table in values, in order.
                    do
                    {
                        // The name is taken before the table is added, so values.Tables.Count at
                        // that point is the index of the current result set.
                        string tableName = GetValuesTableName(values);
                        DataTable table = new DataTable(tableName);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                        }
                        if (schemas != null)
                        {
                            // The schema table has the same name as its values table and keeps
                            // only ColumnName, ColumnSize and ProviderType from the reader's
                            // schema.
                            DataTable schema = new DataTable(tableName);
                            schema.Columns.Add("ColumnName", typeof(string));
                            schema.Columns.Add("ColumnSize", typeof(int));
                            schema.Columns.Add("ProviderType", typeof(int));
                            foreach (DataRow column in reader.GetSchemaTable().Rows)
                            {
                                schema.Rows.Add(column["ColumnName"], column["ColumnSize"], column["ProviderType"]);
                            }
                            schemas.Tables.Add(schema);
                        }
                        // The buffer is reused for every row; Rows.Add builds a new DataRow from
                        // the array each time.
                        object[] row = new object[reader.FieldCount];
                        while (reader.Read())
                        {
                            reader.GetValues(row);
                            table.Rows.Add(row);
                        }
                        // AcceptChanges marks the loaded rows as Unchanged, so they count as
                        // original values rather than added rows.
                        table.AcceptChanges();
                        values.Tables.Add(table);
                    } while (reader.NextResult());
                }
            }
        }

        /// <summary>
        /// Имя очередной таблицы значений: alias, затем CHILD_TABLE строк alias по порядку
        /// </summary>
        private static string GetValuesTableName(DataSet values)
        {
            // Index 0 is always the alias table; index i is named by CHILD_TABLE in alias row i-1,
            // trimmed. Example: if alias has one row, result set 2 fails the row-count check and
            // is named "Table2".
            int index = values.Tables.Count;
            if (index == 0) return "alias";

            DataTable alias = values.Tables[0];
            if (alias.Columns.Contains("CHILD_TABLE") && alias.Rows.Count >= index
                && !Misc.IsStringEmpty(alias.Rows[index - 1]["CHILD_TABLE"]))
            {
                return alias.Rows[index - 1]["CHILD_TABLE"].ToString().Trim();
            }
            // Without a usable CHILD_TABLE, the second result set is "hdr" and later ones are
            // "Table" plus their index.
            return index == 1 ? "hdr" : "Table" + index;
        }

        /// <summary>
        /// Выполняет запрос удаления из схемы с параметрами @nObject и @nLink
        /// </summary>
        private static void ExecuteDelete(SqlConnection connection, string deleteMethod, string objLink, string link)
        {
            // The delete text runs as a command with @nObject and @nLink; non-numeric objLink or
            // link makes int.Parse throw before anything is executed.
            using (SqlCommand command = new SqlCommand(deleteMethod, connection))
            {
                command.CommandTimeout = SqlHelper.SqlCommandTimeout;
                command.Parameters.Add(new SqlParameter("@nObject", int.Parse(objLink)));
                command.Parameters.Add(new SqlParameter("@nLink", int.Parse(link)));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Вызов процедуры аналитических признаков DOCS_SIGNS в режиме mode
        /// </summary>
        private static DataSet ExecuteDocsSigns(string connectionString, int mode, string docCode, string[] links, string sign, string value)
        {
            // Null code, sign and value are sent as DBNull; links are always joined, so a null
            // array depends on Utils.JoinLinks.
            return SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                "exec DOCS_SIGNS @nMode = @nMode, @cDocCode = @cDocCode, @cLinks = @cLinks, @cSign = @cSign, @cValue = @cValue",
                new SqlParameter("@nMode", mode),
                new SqlParameter("@cDocCode", (object)docCode ?? DBNull.Value),
                new SqlParameter("@cLinks", Utils.JoinLinks(links)),
                new SqlParameter("@cSign", (object)sign ?? DBNull.Value),
                new SqlParameter("@cValue", (object)value ?? DBNull.Value));
        }

        /// <summary>
        /// Полный путь файла первичного документа: имя файла в папке приложения folder
        /// </summary>
        private static string MapPrimaryPath(string folder, string path)
        {
            // The folder is mapped through the current request's Server.MapPath, so this needs an
            // active HttpContext. Only the file-name part of path is kept, so "a/b/x.pdf" resolves
            // to x.pdf directly inside the folder.
            return Path.Combine(HttpContext.Current.Server.MapPath(folder), Path.GetFileName(path));
        }

        #endregion
    }
}
