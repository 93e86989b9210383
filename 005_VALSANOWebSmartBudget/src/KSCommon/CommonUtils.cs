/*
 * General helpers for the client: checks on document schemas and links, error message boxes driven
 * by server results, and calls to the web service for the version and for packed query results.
 * ExecServiceModule builds one SQL batch, runs it through GetDataSet on a background worker while
 * a modal progress form is shown, and the completion handler closes that form and passes the
 * returned table to StandardResultHandler. That flow shares the static progress form, so the
 * completion handler must run for the dialog to close. GetCallAliases turns a comma and dot
 * separated call string into table and field parts, replacing numeric table parts with relation
 * child tables.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Класс, предоставляющий ряд утилит общего назначения
    /// </summary>
    public class CommonUtils
    {
        /// <summary>
        /// Set by ExecServiceModule and closed by ServiceModule_WorkCompleted; being static, it
        /// holds only the most recent form.
        /// </summary>
        private static FormMessage m_progressForm;

        /// <summary>
        /// Returns true at once when Utils.HasNegativeLinks reports the links; otherwise a Document
        /// is built for each link and the first one with IsCached gives true, false if none is
        /// cached.
        /// </summary>
        public static bool HasLocalDocuments(DocumentSchema documentSchema, string[] links)
        {
            if (documentSchema == null)
            {
                ClientLogger.Error("Не задана схема документа (== null). Выбрасываем исключение.");
                throw new ArgumentNullException("documentSchema", "Параметр схема документа не инициализирован");
            }
            if (Utils.HasNegativeLinks(links))
            {
                return true;
            }
            foreach (string link in links)
            {
                IDocument document = new Document(documentSchema, link, null);
                if (document.IsCached)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The code is split on '_' and the second part must start with an upper-case "T":
        /// "DOC_TPAY" is a draft, "DOC" and "DOC_tpay" are not. A schema without restored
        /// properties throws NullReferenceException when the code is read.
        /// </summary>
        public static bool IsDraftSchema(DocumentSchema schema)
        {
            if (schema == null)
            {
                ClientLogger.Error("Не задана схема документа (== null). Выбрасываем исключение.");
                throw new ArgumentNullException("schema", "Параметр схема документа не инициализирован");
            }

            string schemaCode = schema.ObjectProperties.Code;
            string[] partsOfSchemaCode = schemaCode.Split(new[] {'_'});
            return (partsOfSchemaCode.Length >= 2 && partsOfSchemaCode[1].StartsWith("T"));
        }

        /// <summary>
        /// Отображает окно с ошибкой в случае, если на web-сервисе произошла ошибка.
        /// В случае если сообщение об ошибке(result) пусто - окно будет содержать только
        /// текст basicMessage
        /// </summary>
        /// <param name="result">Результат операции. Если операция успешна, окно не выводится и результат отрицательный</param>
        /// <param name="basicMessage">Основное сообщение</param>
        /// <returns>Было ли выведено окно с ошибкой</returns>
        public static bool ShowErrMsg(ServerResult result, string basicMessage)
        {
            // сообщение больше не отображается, если ответ сервера содержит значение
            // success равное true
            if (result != null && result.Success)
            {
                // Only a non-null successful result suppresses the window; a null result shows
                // basicMessage alone and returns true.
                return false;
            }
            string msg = basicMessage;
            if (result != null)
                msg += result.UserMessage;

            System.Windows.Forms.MessageBox.Show(msg, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return true;
        }

        /// <summary>
        /// Отображает окно с ошибкой в случае, если на web-сервисе произошла ошибка.
        /// В случае если сообщение об ошибке(result) пусто - окно будет содержать только
        /// текст basicMessage
        /// </summary>
        /// <param name="managable">Объект, в котором реализован IManagable</param>
        /// <param name="basicMessage">Основное сообщение</param>
        /// <returns>Было ли выведено окно с ошибкой</returns>
        public static bool ShowErrMsg(IManagableObject managable, string basicMessage)
        {
            // сообщение больше не отображается, если ответ сервера содержит значение
            // success равное true
            if (managable != null)
            {
                // Unlike the ServerResult overload, a missing ManagerParams or a missing Result
                // means no error was recorded, so no window is shown; a null managable still shows
                // basicMessage.
                if (managable.ManagerParams == null || managable.ManagerParams.Result==null || managable.ManagerParams.Result.Success)
                    return false;
            }
            string msg = basicMessage;
            if (managable != null && managable.ManagerParams.Result!=null)
                msg += managable.ManagerParams.Result.UserMessage;

            System.Windows.Forms.MessageBox.Show(msg, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return true;
        }

        /// <summary>
        /// Возвращает версию текущей версии БКС
        /// </summary>
        /// <returns>Версия БКС</returns>
        public static string GetBksVersion()
        {
            // An empty string means the version could not be read; if the service returns
            // non-string Data, the "as" cast gives null instead.
            string version = "";
            try
            {
                ServerGetResult result = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (result != null && result.Success)
                {
                    ServerQueryResult queryResult = result.Service.GetBksVersion(SmartClientSettings.ConnectionString);
                    if (queryResult.Success)
                    {
                        version = queryResult.Data as string;
                    }
                }
            }
            catch (Exception e)
            {
                ClientLogger.Error("Не удалось получить версию БКС", e);
                version = "";
            }
            return version;
        }

        /// <summary>
        /// Получает выборку из базы на сервере (метод выполняется в основном UI потоке)
        /// </summary>
        /// <param name="connectionString">Строка подключения к серверу</param>
        /// <param name="commandText">Текст запроса</param>
        public static ServerResult GetDataSet(string connectionString, string commandText)
        {
            // An empty command is answered without contacting the service.
            if (Misc.IsStringEmpty(commandText))
            {
                ClientLogger.Debug("Пустой текст sql для запроса.");
                return ServiceWrapper.GetResultObject(null, false);
            }

            ClientLogger.Debug(string.Format("Получение выборки [{0}]", commandText));
            try
            {
                ServerGetResult result = ServiceWrapper.GetService(connectionString);
                if (!result.Success)
                {
                    return result;
                }

                // ложим данные о выборке в объект результата
                ServerQueryResult queryResult = result.Service.ExecutePackedDataSet(connectionString,
                                                                                    commandText);
                // On success the packed bytes in Data are replaced by the unpacked DataSet, so
                // callers read Data as a DataSet from the same result object.
                if (queryResult.Success)
                {
                    queryResult.Data = Utils.UnPackData<DataSet>(queryResult.Data as byte[]);
                }
                else
                {
                    ClientLogger.Debug(string.Format("Не удалось получить выборку с сервера [{0}]", commandText));
                }
                return queryResult;
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a result object rather than thrown, so callers only
                // need to check Success.
                ClientLogger.Error("Exception при получении выборки с сервера.", ex);
                return ServiceWrapper.GetResultObject(null, ex);
            }
        }

        public static void ExecServiceModule(string docCode, string mode, string[] links)
        {
           // A session temp table passes the links to the procedure, so creating it, filling it
           // and executing the procedure are all built into one command text.
           string tableName = "#TMP_EXEC_LINKS";

            string commandText = string.Format("if object_id('tempdb..{0}') is not null drop table {0} create table {0} (link int)", tableName);

            if (links != null)
                foreach (string link in links)
                {
                    int linkValue;
                    // Only links that parse as int are inserted, and the parsed number is
                    // formatted, not the original text; for links "5", "x", "7" only 5 and 7 are
                    // inserted.
                    if (int.TryParse(link, out linkValue))
                        commandText += string.Format(" insert into {0} (link) values({1}) ", tableName, linkValue);
                }

            // Single quotes in the document and mode codes are doubled so they stay inside the
            // string literals; a null code becomes an empty string.
            commandText += string.Format("exec EXECUTE_SERVICE_MODES @cDocCode='{0}', @cModeCode='{1}', @cTable={2}",
                (docCode ?? "").Replace("'", "''"), (mode ?? "").Replace("'", "''"), tableName);

            // The worker is started before ShowDialog, which blocks until
            // ServiceModule_WorkCompleted hides and closes this form.
            m_progressForm = new FormMessage("Выполнение", "Выполнение операции");
            Utils.StartToWork(ServiceModule_DoWork, ServiceModule_WorkCompleted, commandText);
            m_progressForm.ShowDialog();
        }

        private static void ServiceModule_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs GetDataSet inside the worker's DoWork handler; its result is passed to the
            // completion handler through e.Result.
            e.Result = GetDataSet(SmartClientSettings.ConnectionString, e.Argument as string);
        }

        private static void ServiceModule_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // If the form was already disposed, nothing is shown, not even an error.
            if (m_progressForm.IsDisposed)
                return;
            // Hiding and closing the modal form lets ShowDialog in ExecServiceModule return.
            m_progressForm.Hide();
            m_progressForm.Close();

            ServerResult result = e.Result as ServerResult;
            // A null or failed result shows the error with the server's user message and stops
            // here.
            if (ShowErrMsg(result, "Ошибка выполнения операции. "))
            {
                return;
            }
            DataSet data = (result as ServerQueryResult).Data as DataSet;
            CommonUtils.StandardResultHandler(data);
        }

        public static void StandardResultHandler(DataSet data)
        {
            // The first row of the first table must have both a "result" and an "htmlcode" column;
            // otherwise a generic error box is shown.
            if ( data == null || data.Tables.Count == 0 || data.Tables[0].Rows.Count == 0
                ||data.Tables[0].Columns.IndexOf("result") < 0 || data.Tables[0].Columns.IndexOf("htmlcode") < 0)
            {
                ClientLogger.Error("Неверная структура результата запроса");
                System.Windows.Forms.MessageBox.Show("Ошибка получения данных", "Ощибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string result = data.Tables[0].Rows[0]["result"].ToString();
            string message = data.Tables[0].Rows[0]["htmlcode"].ToString();

            // int.Parse throws when "result" is not an integer. A value of 0 or less shows
            // htmlcode as an error; a positive value, such as 1, opens FormPrint with it.
            if (int.Parse(result) <= 0)
            {
                System.Windows.Forms.MessageBox.Show(message, "Ошибка", MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
            else
            {
                FormPrint printForm = new FormPrint(message);
                printForm.ShowDialog();
            }
        }

        /// <summary>
        /// Returns null for a null control or empty string. Each comma part is split on dots; a
        /// numeric first segment n that is positive and within the relation count is replaced by
        /// the child table of relation n-1, and any other numeric value by the control's alias. For
        /// "1.FIELD, name.X" with a relation, the result is [child table, "FIELD"] and ["name",
        /// "X"].
        /// </summary>
        public static string[][] GetCallAliases(IControl control, string callStr)
        {
            if (control == null || Misc.IsStringEmpty(callStr))
                return null;

            string[] parts = callStr.Split(',');
            string[][] resParts = new string[parts.Length][];
            for(int i = 0; i < parts.Length; i++)
            {
                resParts[i] = parts[i].Split('.');
                int relationNumber;
                // int.TryParse accepts surrounding spaces, so " 2" counts as numeric before the
                // trimming below.
                if (int.TryParse(resParts[i][0], out relationNumber))
                {
                    if (relationNumber > 0 && control.DocumentControls.Document.Data.Relations != null
                            && control.DocumentControls.Document.Data.Relations.Count >= relationNumber)
                    {
                        resParts[i][0] = control.DocumentControls.Document.Data.Relations[relationNumber-1].ChildTable;
                    }
                    else
                    {
                        resParts[i][0] = control.Alias;
                    }
                }
            }
            // Trimming runs after the numeric check and removes the spaces left by splitting, such
            // as the one after each comma.
            for (int i = 0; i < resParts.Length; i++)
                for (int j = 0; j < resParts[i].Length; j++)
                    resParts[i][j] = resParts[i][j].Trim();

            return resParts;
        }
    }

}
