using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using KSCommon.EntityClasses;
using KSCommon.Services;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Веб-служба через SOAP (клиентский прокси) на заместителях IIS и SQL Server.
    /// </summary>
    [Collection("Servers")]
    public class ServiceTests
    {
        private readonly ServerFixture m_servers;

        public ServiceTests(ServerFixture servers)
        {
            m_servers = servers;
        }

        private KSSmartService Service()
        {
            return new KSSmartService { Url = m_servers.ServiceUrl, Timeout = 120000 };
        }

        private string ConnectionString(string password, int port)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = "127.0.0.1," + port;
            builder.InitialCatalog = "SmartBudget";
            builder.UserID = "budget";
            builder.Password = password;
            builder.ConnectTimeout = 5;
            return builder.ConnectionString;
        }

        private string ConnectionString()
        {
            return ConnectionString("budget", m_servers.SqlPort);
        }

        #region Соединение

        [Fact]
        public void TestSqlConnectionTellsSuccessWrongPasswordAndNoServer()
        {
            KSSmartService service = Service();

            SqlConnectResultTransferObject success = service.TestSqlConnection(ConnectionString());
            SqlConnectResultTransferObject wrongPassword = service.TestSqlConnection(ConnectionString("wrong", m_servers.SqlPort));
            SqlConnectResultTransferObject noServer = service.TestSqlConnection(ConnectionString("budget", ServerFixture.FreePort()));

            Assert.Equal("SUCCESS", success.Result);
            Assert.Equal("LOGIN FAILED", wrongPassword.Result);
            Assert.Contains("budget", wrongPassword.ErrorMessage);
            Assert.Equal("FAILED", noServer.Result);
            Assert.False(string.IsNullOrEmpty(noServer.ErrorMessage));
            Assert.Equal("KSS::OK", service.TestConnection(ConnectionString(), true));
        }

        [Fact]
        public void EveryServiceAnswersFailureWithMessageWhenLoginFails()
        {
            KSSmartService service = Service();
            string cs = ConnectionString("wrong", m_servers.SqlPort);
            Dictionary<string, Func<ServerResult>> calls = new Dictionary<string, Func<ServerResult>>
            {
                { "SqlCommon", () => service.ExecutePackedDataSet(cs, "select 1") },
                { "StateService", () => service.GetState(cs, "select 1") },
                { "NavigatorService", () => service.GetNavigatorTree(cs) },
                { "ToolbarService", () => service.GetToolbar(cs, "DOCUMENTS_0401002", "1", "0", null) },
                { "DateTimeService", () => service.GetDates(cs) },
                { "Utils", () => service.GetBksVersion(cs) },
                { "PersonalAccountService", () => service.GetDefaultAccount(cs) },
                { "DocumentService", () => service.GetDocumentSchema(cs, "DOCUMENTS_0401002") },
                { "DictionaryService", () => service.CheckDictionaryUpdates(cs, "0") },
                { "ReportService", () => service.GetDocType("DOCUMENTS_0401002", cs) },
                { "NewReportService", () => service.GetNewReportSettings(cs, "1", "1", "budget", "REP") },
                { "CryptoService", () => service.GetCryptoSettings(cs) },
                { "EDEService", () => service.GetEDEFormat(cs) },
                { "DocSettingsService", () => service.GetDocumentSettings(cs, "DOCUMENTS_0401002") },
            };

            foreach (KeyValuePair<string, Func<ServerResult>> call in calls)
            {
                ServerResult result = call.Value();
                Assert.False(result.Success, call.Key);
                Assert.True((result.UserMessage + result.LogMessage).Contains("Login failed"), call.Key + ": " + result.UserMessage + " / " + result.LogMessage);
            }
        }

        #endregion
    }
}
