/*
 * Checks whether the client can reach the web service and, through it, the SQL server, and reports
 * the outcome as a LoginResult. TestConnection gets the service from ServiceWrapper using the
 * configured connection string. It then asks the service to test the SQL connection and maps the
 * returned status string onto SqlConnectResult. Any exception along the way is logged and reported
 * as an unreachable service. Offline work is allowed only when SQL access failed and the settings
 * hold a stored connection string for the current user, password, server and database.
 */
using System;
using System.Windows.Forms;
using System.Web;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using KSCommon.EntityClasses;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Утилитный статический класс, по вводу регистрационной информации
    /// пользователя статус (неизвестен), вход разрешен или отклонен.
    /// </summary>
    public sealed class LoginManager
    {
        /// <summary>
        /// The private constructor prevents instances, so the class is used only through its static
        /// member.
        /// </summary>
        private LoginManager()
        {
        }

        /// <summary>
        /// Производит проверку соединения, возвращает результаты.
        /// </summary>
        /// <returns></returns>
        public static LoginResult TestConnection()
        {
            ClientLogger.Debug(string.Format("Проверка соединения с веб-сервисом [{0}] и SQL-сервером [{1}]", SmartClientSettings.AppServer, SmartClientSettings.SqlServer));

            LoginResult result = new LoginResult();

            try
            {
                ServerGetResult serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString, false);

                // Проверяем соединение с Web-сервисом
                if (serviceResult.Success)
                {
                    ClientLogger.Debug("Web-сервис, соединение ОК");
                    result.WebServiceAccessible = true;

                    // И с соединением с SQL-сервером
                    SqlConnectResultTransferObject sqlConnectResult = serviceResult.Service.TestSqlConnection(SmartClientSettings.ConnectionString);

                    // The status is matched as an exact, case-sensitive string; any other value,
                    // including different casing, falls to default.
                    switch (sqlConnectResult.Result)
                    {
                        case "SUCCESS":
                            ClientLogger.Debug("SQL, соединение ОК");
                            result.SqlConnectResult = SqlConnectResult.Success;
                            break;

                        case "LOGIN FAILED":
                            ClientLogger.Debug("SQL, неверная комбинация имя пользователя, пароль");
                            result.SqlConnectResult = SqlConnectResult.LoginFailed;
                            result.SqlConnectErrorMessage = sqlConnectResult.ErrorMessage;
                            break;

                        case "FAILED":
                            ClientLogger.Debug(string.Format("SQL, не удалось установить соединение с SQL-сервером [{0}]",
                                                             sqlConnectResult.ErrorMessage));
                            result.SqlConnectResult = SqlConnectResult.Failed;
                            result.SqlConnectErrorMessage = sqlConnectResult.ErrorMessage;
                            break;

                        // Unlike the FAILED case, this path records no error message.
                        default:
                            ClientLogger.Debug("SQL, не удалось установить соединение с SQL-сервером");
                            result.SqlConnectResult = SqlConnectResult.Failed;
                            break;
                    }
                }
                else
                {
                    ClientLogger.Error(string.Format("Не удалось установить соединение с web-сервисом. {0}", serviceResult.UserMessage));
                    result.WebServiceAccessErrorMessage = serviceResult.UserMessage;

                    // An unreachable service also counts as a failed SQL connection, which keeps
                    // offline mode possible below.
                    result.WebServiceAccessible = false;
                    result.SqlConnectResult = SqlConnectResult.Failed;
                }
            }
            catch (Exception ex)
            {
                // This catch covers failures both from obtaining the service and from
                // TestSqlConnection.
                ClientLogger.Error("Ошибка при проверке соединения, веб-сервис недоступен", ex);
                result.WebServiceAccessible = false;
                result.WebServiceAccessErrorMessage = string.Format("Ошибка соединения. {0}", ex.Message);
                result.SqlConnectResult = SqlConnectResult.Failed;
            }

            // Only Failed qualifies, so LOGIN FAILED leaves AllowOffline false even when
            // credentials are stored. Failed also needs a stored connection string.
            result.AllowOffline = result.SqlConnectResult == SqlConnectResult.Failed;
            result.AllowOffline = result.AllowOffline && SmartClientSettings.HasConnectionString(SmartClientSettings.UserName, SmartClientSettings.Password, SmartClientSettings.SqlServer, SmartClientSettings.DataBase);

            return result;
        }
    }
}
