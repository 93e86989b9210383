/*
 * Builds dictionary (reference data) snapshots for a mobile client from a SQL Server database.
 * GetDictionaryList asks the database which dictionaries changed and fetches each one through
 * DictionaryGetter. It writes each as XML and zip into a per-user temp folder and returns a
 * compressed table of codes, names and CRC32 checksums. PrepareDictionary rebuilds the view and
 * edit files for one dictionary, using BuildGetDictionaryCommand to pick either a fixed query or a
 * GET_DOC_LIST call. CheckDictionaryUpdates and GetDictionaryUpdates return compressed datasets of
 * changes since a given version. Errors are logged and reported through ServerQueryResult, or as a
 * null dataset, rather than thrown.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.IO;
using System.Data;
using System.Data.SqlTypes;
using System.Threading;
using VALSANO.Web.SmartBudget.KSPrimary;
using Microsoft.ApplicationBlocks.Data;
using System.Web;

namespace VALSANO.Web.SmartBudget.Services
{
    public sealed class DictionaryService
    {
        /// <summary>
        /// The private constructor keeps callers from creating instances; every member is static.
        /// </summary>
        private DictionaryService() {}

        /// <summary>
        /// экранирует кавычки для подстановки значения в строковый литерал SQL
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubling each single quote lets the value sit inside a quoted T-SQL literal, so
            // O'Hara becomes O''Hara; null stays null, which String.Format then renders as an
            // empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// проверяет, что значение не содержит ничего, кроме букв, цифр, точки, дефиса и подчеркивания
        /// </summary>
        private static bool IsPlainToken(string value)
        {
            // The pattern is anchored at both ends and allows zero or more word characters, dots
            // or hyphens, so an empty string passes and null is accepted as well; "12.5-a" passes,
            // while "12 5" fails on the space.
            return value == null || Regex.IsMatch(value, @"^[\w.\-]*$");
        }

        /// <summary>
        /// выбирает обновленные словари
        /// </summary>
        private static DataTable GetDictionaries(string connectionString)
        {
            // Stays null unless the call returns at least one table; callers treat null as
            // failure.
            DataTable changedDictionaries = null;

            // Runs the procedure with no version argument; String.Format with no arguments returns
            // the text unchanged.
            string cmdString = string.Format("exec SYNC_DICT_CHECK_UPDATE");
            try
            {
                DataSet dictsList = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, cmdString);
                // Only the first result table is used, and any further tables are ignored.
                if (dictsList != null && dictsList.Tables.Count != 0) changedDictionaries = dictsList.Tables[0];
            }
            catch (SqlException sqlExc)
            {
                // Neither handler rethrows, so any failure ends with the null result below.
                Logger.Error(
                    string.Format("Ошибка при получении списка справочников для обновления [{0}].", cmdString), 
                    sqlExc);
            }
            catch (Exception exc)
            {
                Logger.Error(
                    string.Format("Ошибка при получении списка справочников для обновления [{0}].", cmdString),
                    exc);
            }
            return changedDictionaries;
        }

        /// <summary>
        /// Возвращает список справочников для обновления на мобильном клиенте
        /// </summary>
        /// <returns></returns>
        public static ServerQueryResult GetDictionaryList(string connectionString)
        {
            // The path is temp\dicts\<user name> under the web application root, so each user's
            // files go to a separate folder; HttpContext.Current must be set, which ties this
            // method to a web request.
            string dictPath = String.Format("{0}\\{1}\\{2}", HttpContext.Current.Server.MapPath("temp"), "dicts", Utils.GetUserName(connectionString));
            try
            {
                if (!Directory.Exists(dictPath))
                {
                    // CreateDirectory also creates any missing parent folders such as temp\dicts.
                    Directory.CreateDirectory(dictPath);
                }
            }
            catch (Exception exc)
            {
                Logger.Error("Ошибка при создании временной папки для хранения справочников, возвращаем null в качестве результатов.", exc);
                // If the folder can't be created, the call ends here with no data and a false
                // flag.
                return new ServerQueryResult(null, false);
            }
            
            // crc32 list
            StringBuilder crcList = new StringBuilder(10000);


            Logger.Debug("Получение списка справочников для обновления");

            // получим список справочников
            DataTable dictsList = GetDictionaries(connectionString);
            // Null means the check query failed or returned no table; an empty table is not null
            // and produces an empty result list.
            if (dictsList == null)
            {
                Logger.Debug("Полученный список справочников для обновления пуст, возвращаем null. ");

                return new ServerQueryResult(null, false);
            }
            else Logger.Debug(String.Format("Получили список из {0} справочников для обновления, добавим колонку CRC.", dictsList.Rows.Count));

            //продолжаем заполнение таблицы
            DataTable dictionaries = new DataTable();
            dictionaries.TableName = "Dictionaries";

            // The columns are added without a type, so they default to string.
            dictionaries.Columns.Add("CODE");
            dictionaries.Columns.Add("NAME");
            dictionaries.Columns.Add("CRC");

            // Each changed dictionary is handled on its own, and a failure on one only skips that
            // entry.
            foreach (DataRow dictRow in dictsList.Rows)
            {
                // The as cast yields null for DBNull or a non-string value, and that null flows
                // into the row and the file names.
                string code = dictRow["DICT_CODE"] as string;
                string name = dictRow["DICT_TITLE"] as string;

                // NewRow creates a detached row that is added only at the end of the try, so a
                // dictionary that fails or comes back empty is left out of the result.
                DataRow row = dictionaries.NewRow();
                row["CODE"] = code;
                row["NAME"] = name;

                try
                {
                    // The full dictionary is requested by code alone, with the code escaped for
                    // the literal.
                    string requestString = String.Format("GET_DOC_LIST @cObjCode = '{0}'", EscapeSqlLiteral(code));

                    DataSet viewDictionary = DictionaryGetter(connectionString, requestString);

                    // DictionaryGetter returns null both on error and on an empty result, so
                    // either case skips this dictionary.
                    if (viewDictionary == null || viewDictionary.Tables.Count == 0)
                    {
                        Logger.Debug(String.Format("Справочник {0} @nAccess = 1 получить не удалось получаем следующий", code));
                        continue;
                    }

                    // запишем его в файл
                    ObjectSerializer.Serialize(String.Format("{0}\\{1}_view.xml", dictPath, code), viewDictionary);
                    // запакуем
                    KSZipHandler.Zip(String.Format("{0}\\{1}_view.xml", dictPath, code),
                        String.Format("{0}\\{1}_view.zip", dictPath, code));
                    //подсчитаем контрольную сумму
                    long crc32 = KSZipHandler.GetUnZippedCRC32(String.Format("{0}\\{1}_view.xml", dictPath, code));
                    // The checksum is taken from the XML file written above, so the serialization
                    // must come before this call.
                    row["CRC"] = crc32;

                    // добавляем и crc 
                    crcList.AppendFormat("{0}${1}${2}#", code, name, crc32);

                    // добавим эту строку и в выборку 
                    dictionaries.Rows.Add(row);
                }
                catch (SqlException sqlExc)
                {
                    // The row was never added, so a failed dictionary leaves no trace in the
                    // returned table.
                    Logger.Error("Ошибка при обработке справочника", sqlExc);
                    continue;
                }
                catch (Exception exc)
                {
                    Logger.Error("Ошибка при обработке справочника", exc);
                    continue;
                }
            }
            
            try
            {
                Logger.Debug("Упаковываем список справочников");
                // AcceptChanges marks every row as unchanged before the table is written out.
                dictionaries.AcceptChanges();
                // Writes a plain XML copy of the list to test.xml in the user folder, overwriting
                // it on each call.
                dictionaries.WriteXml(@dictPath+@"\test.xml");

                MemoryStream stream = ObjectSerializer.Serialize(dictionaries);

                // The table is compressed, decompressed and deserialized again, and the result is
                // discarded; an exception in any of these steps lands in the catch below and makes
                // the whole call return false.
                byte[] compressedDictionaries = KSZipHandler.Compress(stream.ToArray());
                byte[] decompressedDictionaries = KSZipHandler.Decompress(compressedDictionaries);
                ObjectSerializer.Deserialize(decompressedDictionaries,typeof(DataTable));
                // The returned payload is built separately by Utils.SerializeAndCompress from the
                // same table.
                return new ServerQueryResult(Utils.SerializeAndCompress(dictionaries), true);
            }
            catch (Exception exc)
            {
                Logger.Error("Ошибка упаковки/распаковки справочников", exc);
                return new ServerQueryResult(null, false);
            }
        }

        /// <summary>
        /// Возвращает справочник для обновления на мобильном клиенте
        /// </summary>
        public static DataSet DictionaryGetter(string connectionString, string commandString)
        {
            // The full command text is logged, including any filter values the caller built into
            // it.
            Logger.Debug(String.Format("Получаем справочник [{0}].", commandString));

            DataSet dictionary;
            // Declared outside the try so the finally block can close the connection on every
            // path.
            SqlConnection conn = null;

            try
            {
                conn = new SqlConnection(connectionString);
                conn.Open();
                // The text runs exactly as the caller built it, so every value inside it must
                // already be escaped; the timeout comes from SqlHelper.SqlCommandTimeout.
                SqlCommand cmd = new SqlCommand(commandString, conn);
                cmd.CommandTimeout = SqlHelper.SqlCommandTimeout;
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader == null)
                {
                    Logger.Error(String.Format("Не удалось получить справочник по запросу [{0}]. reader == null", commandString));
                    return null;
                }
                dictionary = new DataSet();
                // Read before loading, so the schema table describes the first result set.
                DataTable schemaTable = reader.GetSchemaTable();

                DataTable table;
                // DataTable.Load reads the current result set and moves the reader on to the next
                // one, closing the reader after the last. Each pass therefore adds one table: a
                // procedure with two selects gives Tables[0] and Tables[1].
                do
                {
                    table = new DataTable();
                    table.Load(reader);
                    dictionary.Tables.Add(table);
                } while (!(reader.IsClosed));

                if (schemaTable != null)
                {
                    // The schema goes after all data tables under the name schemaTable.
                    schemaTable.TableName = "schemaTable";
                    dictionary.Tables.Add(schemaTable);
                }

                conn.Close();
            }
            catch (SqlException sqlExc)
            {
                Logger.Error("Ошибка получения справочника.", sqlExc);

                return null;
            }
            catch (ThreadAbortException tex)
            {
                Logger.Error("ThreadAbortException при получении справочника", tex);
                // ResetAbort cancels the pending abort, so the thread carries on and this method
                // returns null instead of the abort being raised again when the catch ends.
                Thread.ResetAbort();
                return null;
            }
            catch (Exception exc)
            {
                Logger.Error("Ошибка получения справочника", exc);
                return null;
            }
            finally
            {
                // Closes the connection on every path, including the early returns inside the
                // catch blocks.
                if (conn != null && conn.State != ConnectionState.Closed) conn.Close();                
            }

                    
            // An empty set is turned into null, so callers only need to test for null.
            if (dictionary != null && dictionary.Tables.Count != 0)
            {
                Logger.Debug("Справочник получен.");
            }
            else
            {
                Logger.Debug("Справочник получен но пуст.");
                return null;
            }
            return dictionary;
        }

        private static DataTable GetSelectsTable(string connectionString, string objectCode)
        {
            // Each of these message codes gets one row in the result, in this order.
            string[] codes = {
                                "MSG_SEL_NONE",
                                "MSG_SEL_ONE",
                                "MSG_SEL_SOME",
                                "MSG_SEL_ALL"
                                };
            DataTable selects = new DataTable("selects");
            selects.Columns.Add("code", typeof(string));
            selects.Columns.Add("value", typeof(string));

            foreach (string code in codes)
            {
                // The row is added before the lookup. If the query fails, the row keeps its code
                // but its value stays empty, so the table always has four rows.
                DataRow row = selects.Rows.Add(new Object[] { });
                try
                {
                    row["code"] = code;
                    DataSet setting = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                        String.Format("execute get_val_1 '{0}', '{1}',null ", EscapeSqlLiteral(objectCode), EscapeSqlLiteral(code)));
                    // Takes the value column of the first row of the first table; a missing table
                    // or row throws and is caught below.
                    row["value"] = setting.Tables[0].Rows[0]["value"];

                }
                catch (Exception exc)
                {
                    Logger.Error(String.Format("Ошибка выборки {0} из {1}", code, objectCode), exc);
                }
            }

            return selects;
        }

        /// <summary>
        /// Writes two file pairs into the user's temp folder: a view copy built from the caller's
        /// filters plus the selects table, and an edit copy built from the plain dictionary
        /// request. Success returns no data; the results are the files.
        /// </summary>
        public static ServerQueryResult PrepareDictionary(string connectionString, string dictionaryCode, string sFields, string sFrom, string sWhere, string refDocCode)
        {
            // узнаем температорный путь
            string dictPath = String.Format("{0}\\{1}\\{2}", HttpContext.Current.Server.MapPath("temp"), "dicts", Utils.GetUserName(connectionString));

            try
            {
                if (!Directory.Exists(dictPath))
                {
                    Directory.CreateDirectory(dictPath);
                }
            }
            catch (UnauthorizedAccessException accessExc)
            {
                Logger.Error("Ошибка при создании временной папки для хранения справочников.", accessExc);
                // An access error gets its own user-facing text, with the exception message
                // appended to the second text.
                return new ServerQueryResult(null, false, "Не заданы права доступа к временной папке.", "Не заданы права доступа к временной папке." + accessExc.Message);
            }
            catch (Exception exc)
            {
                Logger.Error("Ошибка при создании временной папки для хранения справочников.", exc);
                return new ServerQueryResult(null, false);
            }

            //удаляем старый справочник*_view.*
            var viewFiles = new[]
                {
                    String.Format("{0}\\{1}_view.xml", dictPath, dictionaryCode),
                    String.Format("{0}\\{1}_view.zip", dictPath, dictionaryCode)
                };

            // Old view files are deleted first, so a failed fetch leaves no stale view copy. A
            // failed delete is only logged, and the old file stays.
            foreach (var oldViewFile in viewFiles)
            {
                try
                {
                    if (File.Exists(oldViewFile)) File.Delete(oldViewFile);
                }
                catch (Exception exc)
                {
                    Logger.Error(String.Format("Ошибка при удалении файла со старым справочником [{0}]", oldViewFile), exc);
                }
            }
            try
            {
                // получим список справочиков

                string requestString = BuildGetDictionaryCommand(dictionaryCode,
                                                                   sFields,
                                                                   sFrom,
                                                                   sWhere,
                                                                   refDocCode);

                // Uses the fixed query or the filtered GET_DOC_LIST call chosen by
                // BuildGetDictionaryCommand.
                DataSet viewDictionary = DictionaryGetter(connectionString, requestString);
                // выборка возможных действий с документом с сервера
                DataTable selects = GetSelectsTable(connectionString, dictionaryCode);
                // GetSelectsTable never returns null here, so the selects table is added whenever
                // the view dataset exists.
                if (selects != null && viewDictionary != null) viewDictionary.Tables.Add(selects);

                // When the fetch fails, no view files are written, yet the method still reports
                // success below.
                if (viewDictionary != null)
                {
                    // запишем  это в файл
                    ObjectSerializer.Serialize(viewFiles[0], viewDictionary);
                    // запакуем
                    KSZipHandler.Zip(viewFiles[0],
                        viewFiles[1]);
                }
                // запросим справочник расширенный для редактирования
                // удаляем его

                var editFiles = new string[]
                        {
                            String.Format("{0}\\{1}_edit.xml", dictPath, dictionaryCode),
                            String.Format("{0}\\{1}_edit.zip", dictPath, dictionaryCode),
                        };

                // Old edit files are cleared in the same way, and the same rules apply.
                foreach (var oldEditFile in editFiles)
                {
                    try
                    {
                        if (File.Exists(oldEditFile)) File.Delete(oldEditFile);
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(String.Format("Ошибка при удалении файла со старым справочником [{0}]", oldEditFile), exc);
                    }
                }
                
                // The edit copy always uses the plain request by code, without the caller's
                // fields, from, where or reference arguments.
                requestString = String.Format("GET_DOC_LIST @cObjCode = '{0}'", EscapeSqlLiteral(dictionaryCode));

                // запрашиваем
                DataSet editDictionary = DictionaryGetter(connectionString, requestString);
                
                if (editDictionary != null)
                {
                    // запишем и его в файл
                    ObjectSerializer.Serialize(editFiles[0], editDictionary);
                    // упаковываем
                    KSZipHandler.Zip(editFiles[0], editFiles[1]);
                }
                
                // The success flag only says that no exception escaped; either fetch may still
                // have produced no files.
                return new VALSANO.Web.SmartBudget.KSPrimary.ServerQueryResult(null, true);
            }
            catch (Exception exc)
            {
                // Unlike the other failures in this method, this one is not logged; only the
                // message is passed back.
                return new ServerQueryResult(null, false, "", exc.Message);
            }
        }

        public static String BuildGetDictionaryCommand(
            string dictionaryCode,
            string sFields,
            string sFrom,
            string sWhere,
            string refDocCode)
        {
            String result; 
            // Five codes map to fixed command texts that ignore the filter arguments. The doubled
            // quotes inside them are needed because those fragments are themselves passed as
            // quoted string arguments.
            switch (dictionaryCode)
            {
                /*BEGIN*****PREDEFINED DICTS*****/
                case "28n_baccount":
                    result = "select_dict_baccount 0,0,'','','','','exists(select 1 from t_acc_dict where object=(select dbo.obj_id(''REFERENCE_ACC_SORT'')) and account=a.link and account_dict in ((select link from s_account where object=(select dbo.obj_id(''DICTIONARY_ACCOUNT_SORT'')) and account=''INCOME_ACCOUNT_REG''),(select link from s_account where object=(select dbo.obj_id(''DICTIONARY_ACCOUNT_SORT'')) and account=''INCOME_EXPEND_ACC'')))'";
                    break;

                case "28n_ate":
                    result = "SELECT_DICT_ATE 0, 0, NULL, '', '', '', '', ''";
                    break;
                
                case "28n_imns":
                    result = "SELECT_DICT_CORR 0, 0, NULL, '', 'csono=ISNULL((SELECT TOP 1 convert(varchar(4),ltrim(value)) FROM s_corr_app WHERE link_up=c.link AND object=(select.dbo.obj_id(''COLUMN_DICT_IMNS_SONO''))),''0000'')', '', '', '', '''IMNS'''";
                    break;

                case "DICTIONARY_SETTINGS_LOGICAL":
                    result = @"SELECT NULL AS CHECKED, CODE, dbo.OBJ_NAME(LINK) AS NAME FROM dbo.OBJ_CLASS_ID_M('AUTO_OPERATOR_CLASS')";
                    break;

                case "DICTIONARY_FMTQUERY":
                    result = @"declare @objCode int select @objCode = dbo.obj_id('SQUERY_USER') select NULL AS CHECKED, NAME, CODE from object_var where object = @objCode and code like 'SYS_%' order by name";
                    break;
                /*END*****PREDEFINED DICTS*****/
                default:

                    // Any other code goes to GET_DOC_LIST, with each argument escaped. For
                    // example, code DOC and sWhere a='x' give: GET_DOC_LIST @cObjCode = 'DOC',
                    // @cWhere='a=''x'''.
                    result = String.Format("GET_DOC_LIST @cObjCode = '{0}'", EscapeSqlLiteral(dictionaryCode));
                    // Each optional parameter is appended only when Misc.IsStringEmpty reports the
                    // value as non-empty, so omitted ones fall back to the procedure's defaults.
                    if (!Misc.IsStringEmpty(sFields)) result += String.Format(", @cFields='{0}'", EscapeSqlLiteral(sFields));
                    if (!Misc.IsStringEmpty(sFrom)) result += String.Format(", @cFrom='{0}'", EscapeSqlLiteral(sFrom));
                    if (!Misc.IsStringEmpty(sWhere)) result += String.Format(", @cWhere='{0}'", EscapeSqlLiteral(sWhere));
                    if (!Misc.IsStringEmpty(refDocCode)) result += String.Format(", @cDocRefCode='{0}'", EscapeSqlLiteral(refDocCode));
                    break;
            }
            return result;
        }

        public static ServerQueryResult CheckDictionaryUpdates(string connectionString, string dictVersion)
        {
            try
            {
                // The version is joined to the command as raw text, so it is checked first; "15"
                // gives "exec SYNC_DICT_CHECK_UPDATE 15". A null version passes the check and adds
                // no argument.
                if (!IsPlainToken(dictVersion))
                {
                    Logger.Error("Недопустимое значение версии справочников");
                    return new ServerQueryResult(null, false, "", "Недопустимое значение версии справочников");
                }

                DataSet updatedDictionaries = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "exec SYNC_DICT_CHECK_UPDATE " + dictVersion);
                
                // The whole dataset is serialized and compressed, including every table the
                // procedure returns.
                return new ServerQueryResult(Utils.SerializeAndCompress(updatedDictionaries), true);            
            }
            catch (Exception exc)
            {
                Logger.Error("Ошибка проверки наличия обновлений справочников", exc);
                return new ServerQueryResult(null, false, "", exc.Message);
            }
        }

        public static ServerQueryResult GetDictionaryUpdates(string connectionString, string dictCode, string dictVersion)
        {
            try
            {
                // The version is formatted into the text, while the dictionary code is sent as the
                // @objCode parameter; "42" gives "exec GET_DOC_LIST @cObjCode=@objCode,@stamp=42".
                if (!IsPlainToken(dictVersion))
                {
                    Logger.Error("Недопустимое значение версии справочника");
                    return new ServerQueryResult(null, false, "", "Недопустимое значение версии справочника");
                }

                return
                    new ServerQueryResult(Utils.SerializeAndCompress(SqlHelper.ExecuteDataset(connectionString,
                                                                                              CommandType.Text,
                                                                                              String.Format(
                                                                                                  "exec GET_DOC_LIST @cObjCode=@objCode,@stamp={0}",
                                                                                                  dictVersion),
                                                                                              new SqlParameter("@objCode", dictCode))), true);
            }
            catch (Exception exc)
            {
                // The exception is not passed to the logger; only its message reaches the caller
                // through the result.
                Logger.Error("Ошибка получения обновлений");
                return new ServerQueryResult(null, false, "", exc.Message);
            }
        }
    }
}
