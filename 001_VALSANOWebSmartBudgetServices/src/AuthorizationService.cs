/*
 * Checks whether a client-supplied SQL Server connection string can open a connection, and reports
 * the outcome without letting exceptions escape. TestConnection returns a string prefixed with
 * "KSS::", while TestSqlConnection returns a SqlConnectResultTransferObject status. Both log every
 * attempt through HidePassword, so the Password key is removed from logged connection strings. The
 * class holds no state of its own; the only shared value it touches is the SqlHelper command
 * timeout.
 */
namespace VALSANO.Web.SmartBudget.Services
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
    using Microsoft.ApplicationBlocks.Data;

    public sealed class AuthorizationService
    {
        /// <summary>
        /// Private constructor: every member is static, so the class is never instantiated.
        /// </summary>
        private AuthorizationService() { }

        /// <summary>
        /// Метод сервиса
        /// </summary>
        [Obsolete("Метод сервиса напрямую не использовать, usage: LoginManager.TestConnection")]
        public static string TestConnection(string connectionString, bool testDBConnection)
        {
            try {
                // With testDBConnection false the call succeeds at once, with no logging and no
                // database access.
                if (!testDBConnection)
                {
                    return "KSS::OK";
                }

                Logger.Info(string.Format("Попытка установки соединения [{0}].", HidePassword(connectionString)));

                // A static timeout on SqlHelper, derived from the same connection string. It is
                // assigned before Open, so it stays changed even when the connection then fails.
                SqlHelper.SqlCommandTimeout = Utils.ExtractSqlCommandTimeout(connectionString);
                using (IDbConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    connection.Close();
                    Logger.Info(string.Format("Соединение установлено [{0}].", HidePassword(connectionString)));
                    return "KSS::OK";
                }
            }
            catch (SqlException ex) {
                var message = new StringBuilder();
                // Each SqlError adds one bracketed segment to the log entry. The caller receives
                // only ex.Message after the KSS:: prefix.
                foreach (SqlError err in ex.Errors)
                {
                    message.AppendFormat("[Message: {0}, Procedure: {1}, LineNumber: {2}]",
                        err.Message, err.Procedure, err.LineNumber);
                }
                Logger.Error(string.Format("Ошибка при попытке соединения [{0}] [{1}]", HidePassword(connectionString), message), ex);
                return string.Format("KSS::{0}", ex.Message);
            }
            catch (Exception ex) {
                Logger.Error(string.Format("Ошибка при попытке соединения [{0}].", HidePassword(connectionString)), ex);
                return string.Format("KSS::{0}", ex.Message);
            }
        }

        /// <summary>
        /// Проверка соединения с SQL-сервером
        /// </summary>
        /// <param name="connectionString">строка соединения</param>
        public static SqlConnectResultTransferObject TestSqlConnection(string connectionString)
        {
            Logger.Debug(string.Format("Проверка соединения {0}", HidePassword(connectionString)));
            try
            {
                SqlConnection connection = 
                    new SqlConnection(connectionString);

                connection.Open();
                connection.Close();

                Logger.Debug("Соединение установлено.");
                return new SqlConnectResultTransferObject(
                    "SUCCESS",
                    string.Empty);                
            }
            catch (SqlException ex)
            {
                Logger.Error(string.Format("Не удалось установить соединение [{0}]", HidePassword(connectionString)), ex);
                // Error number 18456 is reported as LOGIN FAILED. Every other SqlException, and
                // any other exception below, is reported as FAILED, each with the exception
                // message.
                if (ex.Number == 18456)
                {
                    return new SqlConnectResultTransferObject(
                        "LOGIN FAILED",
                        ex.Message);
                }
                return new SqlConnectResultTransferObject(
                    "FAILED",
                    ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка при попытке соединения [{0}].", HidePassword(connectionString)), ex);
                return new SqlConnectResultTransferObject(
                    "FAILED",
                    ex.Message);
            }            
        }

        private static string HidePassword(string connectionString)
        {
            try
            {
                // A null string is parsed as empty. A string the builder cannot parse lands in the
                // catch and yields an empty string, so logging never throws.
                var builder = new SqlConnectionStringBuilder(connectionString ?? string.Empty);
                if (builder.ContainsKey("Password"))
                {
                    builder.Remove("Password");
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
