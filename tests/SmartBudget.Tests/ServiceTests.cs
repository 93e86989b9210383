using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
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

            Assert.Equal(m_servers.SqlData.Tables["navigator"].Rows.Count, navigator.Rows.Count);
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

        #region Документы

        private const string PaymentOrder = "DOCUMENTS_0401002";

        /// <summary>
        /// Скрипт сохранения в том виде, что пишет клиент: временные таблицы документа, значения параметрами.
        /// </summary>
        private static string SaveScript(decimal summa, decimal linesSumma)
        {
            return "create table #hdr ([link] int, [DATE] datetime, [ACCOUNT] int, [CORR_NAME] varchar(160), [SUMMA] money, [NOTE1] varchar(210)) " +
                   "exec sp_executesql N'insert into #hdr ([link], [DATE], [ACCOUNT], [CORR_NAME], [SUMMA], [NOTE1]) values (@p0, @p1, @p2, @p3, @p4, @p5)', " +
                   "N'@p0 int, @p1 datetime, @p2 int, @p3 varchar(160), @p4 money, @p5 varchar(210)', " +
                   "@p0 = 0, @p1 = '20261210', @p2 = 1, @p3 = N'ООО \"Ремстрой\"', @p4 = " + summa + ", @p5 = N'Оплата по счёту № 77' " +
                   "create table #bk ([link] int, [dep] varchar(3), [div] varchar(4), [tgt] varchar(10), [exp] varchar(3), [item] varchar(3), [SUMMA] money) " +
                   "exec sp_executesql N'insert into #bk ([link], [dep], [div], [tgt], [exp], [item], [SUMMA]) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)', " +
                   "N'@p0 int, @p1 varchar(3), @p2 varchar(4), @p3 varchar(10), @p4 varchar(3), @p5 varchar(3), @p6 money', " +
                   "@p0 = 0, @p1 = '901', @p2 = '0113', @p3 = '9900000000', @p4 = '244', @p5 = '225', @p6 = " + linesSumma;
        }

        [Fact]
        public void SavedDocumentIsReadBackListedAndDeleted()
        {
            KSSmartService service = Service();
            string list = "select h.link, h.NOTE1 from doc_hdr h where h.object = dbo.obj_id('DOCUMENTS_0401002')";

            SaveDocumentResult saved = service.SaveDocument(ConnectionString(), PaymentOrder, SaveScript(2500, 2500), false, false);
            Assert.Null(saved.ErrorText);
            Assert.Equal(0, saved.ControlDocumentResult.State);
            DataSet values = Unpack<DataSet>(service.GetDocumentValues(ConnectionString(), PaymentOrder, saved.Link, false, null));
            DataSet listed = Unpack<DataSet>(service.GetDocumentsList(ConnectionString(), list));
            ServerQueryResult deleted = service.DeleteDocument(ConnectionString(), "10", saved.Link, "exec DELETE_DOCUMENT @nObject, @nLink");
            DataSet after = Unpack<DataSet>(service.GetDocumentsList(ConnectionString(), list));

            DataTable header = values.Tables.Cast<DataTable>().First(t => t.Columns.Contains("NOTE1"));
            DataTable lines = values.Tables.Cast<DataTable>().First(t => t.Columns.Contains("row_id"));
            Assert.Equal("Оплата по счёту № 77", header.Rows[0]["NOTE1"]);
            Assert.Equal(2500m, Convert.ToDecimal(lines.Rows[0]["SUMMA"]));
            Assert.Equal("Оплата по счёту № 77", listed.Tables[0].Select("link = " + saved.Link)[0]["NOTE1"]);
            Assert.True(deleted.Success, deleted.LogMessage);
            Assert.Empty(after.Tables[0].Select("link = " + saved.Link));
        }

        [Fact]
        public void SaveDocumentAnswersControlResultWhenLinesDisagreeWithTotal()
        {
            KSSmartService service = Service();

            SaveDocumentResult refused = service.SaveDocument(ConnectionString(), PaymentOrder, SaveScript(2500, 2000), false, false);
            SaveDocumentResult passed = service.SaveDocument(ConnectionString(), PaymentOrder, SaveScript(2500, 2000), true, false);

            Assert.Null(refused.Link);
            Assert.Contains("не совпадает", refused.ControlDocumentResult.ErrorMessage);
            Assert.Equal(1, passed.ControlDocumentResult.State);
            Assert.NotNull(passed.Link);
            Assert.True(service.DeleteDocument(ConnectionString(), "10", passed.Link, "exec DELETE_DOCUMENT @nObject, @nLink").Success);
        }

        [Fact]
        public void PrimaryDocumentUploadedIsServedFromUploads()
        {
            KSSmartService service = Service();
            byte[] scan = Encoding.UTF8.GetBytes("%PDF-1.4 платёжное поручение № 77");

            ServerQueryResult added = service.AddPrimaryDocument(ConnectionString(), Zipper.Compress(scan), "scan77.pdf", true);
            byte[] downloaded = new WebClient().DownloadData("http://127.0.0.1:" + m_servers.WebPort + "/uploads/" + added.Data);
            ServerQueryResult read = service.GetPrimaryDocument(ConnectionString(), (string)added.Data, false);

            Assert.True(added.Success, added.LogMessage);
            Assert.Equal(scan, downloaded);
            Assert.Equal(scan, read.Data);
        }

        #endregion

        #region Справочники, роспись

        [Fact]
        public void PreparedDictionaryDownloadsOverHttpAsTheClientReadsIt()
        {
            KSSmartService service = Service();
            string folder = Path.Combine(Path.GetTempPath(), "sbdict_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                ServerQueryResult prepared = service.PrepareDictionary(ConnectionString(), "DICTIONARY_BANK", "", "", "", "");
                string zip = Path.Combine(folder, "DICTIONARY_BANK_view.zip");
                new WebClient().DownloadFile("http://127.0.0.1:" + m_servers.WebPort + "/temp/dicts/budget/DICTIONARY_BANK_view.zip", zip);
                KSZipHandler.UnZip(zip, Path.Combine(folder, "view.xml"));
                DataSet banks = (DataSet)ObjectSerializer.Deserialize(Path.Combine(folder, "view.xml"), typeof(DataSet));

                Assert.True(prepared.Success, prepared.LogMessage);
                Assert.Equal("ВТБ", banks.Tables[0].Select("CBANK = '044525187'")[0]["BANK_SNAME"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DictionaryListAndUpdatesNameTheSynchronisedDictionaries()
        {
            KSSmartService service = Service();

            DataTable list = Unpack<DataTable>(service.GetDictionaryList(ConnectionString()));
            DataSet updates = Unpack<DataSet>(service.CheckDictionaryUpdates(ConnectionString(), "0"));

            Assert.NotEmpty(list.Select("CODE = 'DICTIONARY_BANK'"));
            Assert.NotEmpty(updates.Tables[0].Select("DICT_CODE = 'DICTIONARY_BANK'"));
        }

        [Fact]
        public void RospisSumsPlanDocumentsAndTakesEmptyClassificationValuesAsNull()
        {
            KSSmartService service = Service();

            ServerQueryResult partly = service.GetRospis(ConnectionString(), "1", "", new[] { "901", "0113", "9900000000", "244", "225", "" });
            ServerQueryResult empty = service.GetRospis(ConnectionString(), "1", "", new[] { "", "", "", "", "", "" });

            DataSet data = m_servers.SqlData;
            string[] plans = { "DOCUMENTS_7700248", "DOCUMENTS_0520714", "DOCUMENTS_7700022", "DOCUMENTS_7700023", "DOCUMENTS_0520713" };
            decimal expected = data.Tables["doc_bk"]
                .Select("dep = '901' and div = '0113' and tgt = '9900000000' and exp = '244' and item = '225' and add_bk is null")
                .Where(b =>
                {
                    DataRow h = data.Tables["doc_hdr"].Select("link = " + b["link"]).Single();
                    return h["ACCOUNT"].ToString() == "1" && plans.Contains(data.Tables["objects"].Select("LINK = " + h["object"]).Single()["CODE"]);
                })
                .Sum(b => Convert.ToDecimal(b["SUMMA"], CultureInfo.InvariantCulture));
            Assert.NotEqual(0m, expected);
            Assert.Equal(expected, decimal.Parse((string)partly.Data, CultureInfo.InvariantCulture));
            Assert.Equal("0", empty.Data);
        }

        #endregion

        #region Отчёты, подписи, обмен, настройки документов

        [Fact]
        public void PreparedTemplateDownloadsWithTheHashTheServiceTells()
        {
            KSSmartService service = Service();
            string folder = Path.Combine(Path.GetTempPath(), "sbrep_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                ServerQueryResult prepared = service.PrepareTemplate("report_pp.xls");
                string zip = Path.Combine(folder, "report_pp.xls.zip");
                new WebClient().DownloadFile("http://127.0.0.1:" + m_servers.WebPort + "/TEMP/OUT/report_pp.xls.zip", zip);
                KSZipHandler.UnZip(zip, Path.Combine(folder, "report_pp.xls"));

                Assert.True(prepared.Success, prepared.LogMessage);
                Assert.True(Misc.HashEq(Misc.GetHashFromFile(zip), service.GetHash("report_pp.xls.zip")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(m_servers.WebRoot, "NEW_REP", "report_pp.xls")), File.ReadAllBytes(Path.Combine(folder, "report_pp.xls")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RegisterOfPaymentOrdersOpensEachDocumentFromItsNumber()
        {
            string html = Unpack<string>(Service().CreateReestrReport(ConnectionString(), new[] { "1", "3" }));

            // FormPrint открывает документ строки по атрибутам VFPScriptParams (линк) и VFPScriptObjCode (код схемы)
            Assert.Contains("<span VFPScriptParams=\"1\" VFPScriptObjCode=\"DOCUMENTS_0401002\">1</span>", html);
            Assert.Contains("<span VFPScriptParams=\"3\" VFPScriptObjCode=\"DOCUMENTS_0401002\">3</span>", html);
        }

        [Fact]
        public void SignatureIsStoredAndReadBackWithCryptoSettings()
        {
            KSSmartService service = Service();

            SignDocumentsResult signed = service.SetSignatures(ConnectionString(), PaymentOrder, new[] { "2" }, new[] { "MIIB-подпись-2" });
            DataSet info = Unpack<DataSet>(service.GetSignaturesInfo(ConnectionString(), PaymentOrder, new[] { "2" }));
            ServerQueryResult useSigning = service.IsUseSigning(ConnectionString());
            ServerQueryResult settings = service.GetCryptoSettings(ConnectionString());

            Assert.True(signed.Success, signed.LogMessage);
            Assert.Equal(new[] { "2" }, signed.SignedLinks);
            Assert.Equal("MIIB-подпись-2", info.Tables[0].Select("user_name = 'budget'")[0]["signature"]);
            Assert.Equal(true, useSigning.Data);
            Assert.Equal("$75", settings.Data);
        }

        [Fact]
        public void ExchangeFileFormatListsItsFields()
        {
            DataSet format = Unpack<DataSet>(Service().GetEDEFormat(ConnectionString()));

            Assert.Equal("NUMBER", format.Tables["format"].Select("OBJ_CODE = 'number'")[0]["FIELD_DATA"]);
        }

        [Fact]
        public void ExchangeFileHoldsTheChosenDocuments()
        {
            string text = Unpack<string>(Service().GetEodFileTxt(ConnectionString(), PaymentOrder, "1,2"));

            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.Contains("Оплата по договору № 12 за ремонт кровли", lines[0]);
        }

        [Fact]
        public void DocumentSettingValueIsSavedAndReadBack()
        {
            KSSmartService service = Service();
            string[] property = { PaymentOrder, "DEFAULT_NOTE", "1" };

            DataSet tree = Unpack<DataSet>(service.GetDocumentSettings(ConnectionString(), PaymentOrder));
            Assert.True(service.SaveSimpleParamValue(ConnectionString(), property, "Оплата услуг связи").Success);
            ServerQueryResult display = service.GetPropertyDisplayValue(ConnectionString(), property);

            Assert.Equal(m_servers.SqlData.Tables["set_props"].Select("DOC_CODE = 'DOCUMENTS_0401002'").Length, tree.Tables["settings"].Rows.Count);
            Assert.Equal("Оплата услуг связи", display.Data);
        }

        #endregion
    }
}
