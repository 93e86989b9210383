using System;
using System.ComponentModel;
using System.Net;
using System.Web.Services.Protocols;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace KSCommon.Services
{
    /// <summary>
    /// Получение прокси веб-сервиса для сервера приложений из настроек клиента
    /// с проверкой его доступности, и построение результатов вызовов
    /// </summary>
    public class ServiceWrapper
    {
        #region Fields

        /// <summary>
        /// Ответ сервиса на проверку соединения, когда соединение установлено
        /// </summary>
        private const string OK_ANSWER = "KSS::OK";

        private const string ANSWER_PREFIX = "KSS::";

        #endregion

        #region Events

        /// <summary>
        /// Прокси получен асинхронным запросом (GetServiceAsync)
        /// </summary>
        public event ServiceResivedHandler ServiceReceived;

        #endregion

        #region Public static

        /// <summary>
        /// Прокси веб-сервиса; проверяется только доступность веб-сервиса
        /// </summary>
        public static ServerGetResult GetService(string connectionString)
        {
            return GetService(connectionString, false);
        }

        /// <summary>
        /// Прокси веб-сервиса с подтвержденным соединением сервиса с базой данных
        /// </summary>
        public static ServerGetResult GetServiceConfirmed(string connectionString)
        {
            return GetService(connectionString, true);
        }

        /// <summary>
        /// Прокси веб-сервиса по адресу AppServer; сервис проверяется вызовом TestConnection,
        /// при testDBConnection - вместе с соединением с базой данных
        /// </summary>
        public static ServerGetResult GetService(string connectionString, bool testDBConnection)
        {
            KSSmartService service = new KSSmartService();
            service.Url = SmartClientSettings.AppServer;
            service.Timeout = SmartClientSettings.ServiceTimeout;
            try
            {
#pragma warning disable 618
                string answer = service.TestConnection(connectionString, testDBConnection);
#pragma warning restore 618
                if (answer == OK_ANSWER)
                {
                    return new ServerGetResult(service, true, string.Empty, string.Empty);
                }

                string message = answer != null && answer.StartsWith(ANSWER_PREFIX) ? answer.Substring(ANSWER_PREFIX.Length) : answer;
                ClientLogger.Error(string.Format("Сервис [{0}] не установил соединение с базой данных. {1}", service.Url, message));
                return new ServerGetResult(null, false, string.Format("Не удалось установить соединение с базой данных. {0}", message), answer);
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Format("Веб-сервис [{0}] недоступен.", service.Url), e);
                ServerResult failure = GetResultObject(null, e);
                return new ServerGetResult(null, false, failure.UserMessage, failure.LogMessage);
            }
        }

        /// <summary>
        /// Результат с данными и признаком успеха
        /// </summary>
        public static ServerResult GetResultObject(object data, bool success)
        {
            return GetResultObject(data, success, string.Empty, string.Empty);
        }

        /// <summary>
        /// Результат с данными, признаком успеха и сообщениями
        /// </summary>
        public static ServerResult GetResultObject(object data, bool success, string userMessage, string logMessage)
        {
            ServerQueryResult result = new ServerQueryResult();
            result.Data = data;
            result.Success = success;
            result.UserMessage = userMessage;
            result.LogMessage = logMessage;
            return result;
        }

        /// <summary>
        /// Неуспешный результат по исключению: сообщение пользователю зависит от вида ошибки
        /// (сеть, SOAP или прочее), в лог - полный текст исключения
        /// </summary>
        public static ServerResult GetResultObject(object data, Exception e)
        {
            string userMessage;
            if (e is WebException)
            {
                userMessage = GetWebExceptionMessage((WebException)e);
            }
            else if (e is SoapException)
            {
                userMessage = string.Format("Ошибка на сервере приложений. {0}", e.Message);
            }
            else
            {
                userMessage = string.Format("Ошибка. {0}", e.Message);
            }
            return GetResultObject(data, false, userMessage, e.ToString());
        }

        /// <summary>
        /// Сообщение пользователю о сетевой ошибке
        /// </summary>
        public static string GetWebExceptionMessage(WebException e)
        {
            switch (e.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return string.Format("Нет связи с сервером приложений [{0}].", SmartClientSettings.AppServer);
                case WebExceptionStatus.Timeout:
                    return "Превышено время ожидания ответа сервера приложений.";
                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    return response != null
                        ? string.Format("Сервер приложений вернул ошибку {0} ({1}).", (int)response.StatusCode, response.StatusDescription)
                        : string.Format("Сервер приложений вернул ошибку. {0}", e.Message);
                default:
                    return string.Format("Ошибка связи с сервером приложений. {0}", e.Message);
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Получает прокси в фоне; по окончании вызывается ServiceReceived
        /// (в потоке, запустившем запрос). Возвращает true, если запрос начат.
        /// </summary>
        public bool GetServiceAsync(string connectionString)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                e.Result = GetService((string)e.Argument);
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                ServerGetResult result = e.Error == null
                    ? (ServerGetResult)e.Result
                    : new ServerGetResult(null, false, e.Error.Message, e.Error.ToString());
                if (ServiceReceived != null)
                {
                    ServiceReceived(result);
                }
            };
            worker.RunWorkerAsync(connectionString);
            return true;
        }

        #endregion
    }
}
