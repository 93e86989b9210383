using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Text;
using VALSANO.Web.SmartBudget.KSBase;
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

        private static T Unpack<T>(ServerQueryResult result)
        {
            Assert.True(result.Success, result.UserMessage + " / " + result.LogMessage);
            return Utils.UnPackData<T>((byte[])result.Data);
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

        #region SQL, состояние, навигатор, панели, даты, версия, счёт

        [Fact]
        public void ClientSqlIsRunAsItComesAndStateIsReadBack()
        {
            KSSmartService service = Service();

            Assert.True(service.ExecuteNonQuery(ConnectionString(), "insert into s_note (LINK, NOTE, stamp) values (901, N'Возврат займа', 901)").Success);
            DataSet notes = Unpack<DataSet>(service.ExecutePackedDataSet(ConnectionString(), "select NOTE from s_note where LINK = 901"));
            DataSet state = Unpack<DataSet>(service.GetState(ConnectionString(), "select BANK_SNAME from s_bank where CBANK = '044525187'"));

            Assert.Equal("Возврат займа", notes.Tables[0].Rows[0]["NOTE"]);
            Assert.Equal("ВТБ", state.Tables[0].Rows[0]["BANK_SNAME"]);
        }

        [Fact]
        public void NavigatorDatesVersionAndDefaultAccountComeFromData()
        {
            KSSmartService service = Service();
            const string period = "current_20261215$begin_20261201$end_20261231$cded_1$list_0#За месяц#За период";

            DataTable navigator = Unpack<DataTable>(service.GetNavigatorTree(ConnectionString()));
            Assert.True(service.SetDateTime(ConnectionString(), period).Success);
            ServerQueryResult dates = service.GetDates(ConnectionString());
            ServerQueryResult version = service.GetBksVersion(ConnectionString());
            ServerQueryResult account = service.GetDefaultAccount(ConnectionString());

            Assert.Equal(12, navigator.Rows.Count);
            Assert.Equal("Платёжные поручения", navigator.Select("LINK = 101")[0]["NAME"]);
            Assert.Equal(period, Encoding.Unicode.GetString(Zipper.Decompress((byte[])dates.Data)).TrimEnd('\0'));
            Assert.Equal("2.4.1", version.Data);
            Assert.Equal(new[] { "1", "03123001001" }, ((string[])account.Data).Take(2));
        }

        [Fact]
        public void ToolbarWithNavigatorLinkAddsButtonsOfThatVariant()
        {
            KSSmartService service = Service();

            DataSet plain = Unpack<DataSet>(service.GetToolbar(ConnectionString(), "DOCUMENTS_0401002", "1", "16", null));
            DataSet linked = Unpack<DataSet>(service.GetToolbar(ConnectionString(), "DOCUMENTS_0401002", "1", "16", "101"));

            Assert.Contains("Создать", Titles(plain));
            Assert.DoesNotContain("Передать на сервер", Titles(plain));
            Assert.Contains("Передать на сервер", Titles(linked));
            Assert.True(linked.Tables[0].Rows.Count > plain.Tables[0].Rows.Count);
        }

        private static List<string> Titles(DataSet toolbar)
        {
            List<string> titles = new List<string>();
            foreach (DataRow row in toolbar.Tables[0].Rows)
            {
                titles.Add(row["title"].ToString());
            }
            return titles;
        }

        #endregion
    }
}
