/*
 * Calls the web service through its SOAP client proxy, against the running SQL server process and
 * web host. The tests cover connection failure, raw SQL and state queries, the navigator, dates,
 * version and default account, toolbars by navigator link, saving with control checks, primary
 * document upload, dictionaries, the rospis sum and the payment-order register report. Each call
 * gets a connection string built here for the SQL process port, and packed results go through
 * Unpack. Expected values are either literals or derived from SqlData, the data as the SQL process
 * loaded it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Text;
using VALSANO.Web.SmartBudget.KSBase;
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
            // Builds a new proxy for each test, pointed at the fixture's service address with a
            // 120-second timeout.
            return new KSSmartService { Url = m_servers.ServiceUrl, Timeout = 120000 };
        }

        private string ConnectionString(string password, int port)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            // Host and port are joined with a comma, which is the SqlClient form for a TCP port.
            builder.DataSource = "127.0.0.1," + port;
            builder.InitialCatalog = "SmartBudget";
            builder.UserID = "budget";
            builder.Password = password;
            // A 5-second connect timeout bounds how long a failed login can wait.
            builder.ConnectTimeout = 5;
            return builder.ConnectionString;
        }

        private string ConnectionString()
        {
            return ConnectionString("budget", m_servers.SqlPort);
        }

        private static T Unpack<T>(ServerQueryResult result)
        {
            // Both messages go into the assertion text, so a failed call shows why it failed.
            Assert.True(result.Success, result.UserMessage + " / " + result.LogMessage);
            // Data holds bytes packed by the service; UnPackData turns them into the requested
            // type, such as DataSet, DataTable or string.
            return Utils.UnPackData<T>((byte[])result.Data);
        }

        #region Соединение

        [Fact]
        public void ServiceAnswersFailureWithMessageWhenLoginFails()
        {
            // The password wrong makes the SQL login fail. The service still answers, with Success
            // false rather than an exception.
            ServerResult result = Service().GetNavigatorTree(ConnectionString("wrong", m_servers.SqlPort));

            Assert.False(result.Success);
            // The login error may be in either message, so both are searched.
            Assert.Contains("Login failed", result.UserMessage + " / " + result.LogMessage);
        }

        #endregion

        #region SQL, состояние, навигатор, панели, даты, версия, счёт

        [Fact]
        public void ClientSqlIsRunAsItComesAndStateIsReadBack()
        {
            KSSmartService service = Service();

            // The statement is sent as plain text and run as it comes; the next query reads the
            // inserted note back by its link 901.
            Assert.True(service.ExecutePackedDataSet(ConnectionString(), "insert into s_note (LINK, NOTE, stamp) values (901, N'Возврат займа', 901)").Success);
            DataSet notes = Unpack<DataSet>(service.ExecutePackedDataSet(ConnectionString(), "select NOTE from s_note where LINK = 901"));
            DataSet state = Unpack<DataSet>(service.GetState(ConnectionString(), "select BANK_SNAME from s_bank where CBANK = '044525187'"));

            Assert.Equal("Возврат займа", notes.Tables[0].Rows[0]["NOTE"]);
            Assert.Equal("ВТБ", state.Tables[0].Rows[0]["BANK_SNAME"]);
        }

        [Fact]
        public void NavigatorDatesVersionAndDefaultAccountComeFromData()
        {
            KSSmartService service = Service();
            // This exact string is passed to SetDateTime and must come back unchanged from
            // GetDates.
            const string period = "current_20261215$begin_20261201$end_20261231$cded_1$list_0#За месяц#За период";

            DataTable navigator = Unpack<DataTable>(service.GetNavigatorTree(ConnectionString()));
            Assert.True(service.SetDateTime(ConnectionString(), period).Success);
            ServerQueryResult dates = service.GetDates(ConnectionString());
            ServerQueryResult version = service.GetBksVersion(ConnectionString());
            ServerQueryResult account = service.GetDefaultAccount(ConnectionString());

            Assert.Equal(m_servers.SqlData.Tables["navigator"].Rows.Count, navigator.Rows.Count);
            Assert.Equal("Платёжные поручения", navigator.Select("LINK = 101")[0]["NAME"]);
            // GetDates returns compressed UTF-16 bytes. After decompressing and decoding, trailing
            // NUL characters are trimmed before the comparison.
            Assert.Equal(period, Encoding.Unicode.GetString(Zipper.Decompress((byte[])dates.Data)).TrimEnd('\0'));
            Assert.Equal("2.4.1", version.Data);
            // Only the first two entries of the account array are checked.
            Assert.Equal(new[] { "1", "03123001001" }, ((string[])account.Data).Take(2));
        }

        [Fact]
        public void ToolbarWithNavigatorLinkAddsButtonsOfThatVariant()
        {
            KSSmartService service = Service();

            // The last argument is the navigator link: null gives the plain toolbar, and 101 adds
            // the buttons of that link's variant.
            DataSet plain = Unpack<DataSet>(service.GetToolbar(ConnectionString(), "DOCUMENTS_0401002", "1", "16", null));
            DataSet linked = Unpack<DataSet>(service.GetToolbar(ConnectionString(), "DOCUMENTS_0401002", "1", "16", "101"));

            Assert.Contains("Создать", Titles(plain));
            Assert.DoesNotContain("Передать на сервер", Titles(plain));
            Assert.Contains("Передать на сервер", Titles(linked));
            Assert.True(linked.Tables[0].Rows.Count > plain.Tables[0].Rows.Count);

            // вариант шлюза длиннее одной буквы доходит до процедуры целиком
            Assert.True(service.ExecutePackedDataSet(ConnectionString(), "insert into gate (link, object_var) values (199, 'PX') " +
                "insert into doc_menu (OBJ_CODE, VISIBILITY, MASK, VARIANT, SORT, title, button) values ('DOCUMENTS_0401002', 1, 16, 'PX', 99, N'Вариант PX', 'btPX')").Success);
            // Link 199 was just inserted into gate with the two-letter variant PX, so its toolbar
            // must show the PX button and not the buttons added for link 101.
            List<string> longVariant = Titles(Unpack<DataSet>(service.GetToolbar(ConnectionString(), "DOCUMENTS_0401002", "1", "16", "199")));
            Assert.Contains("Вариант PX", longVariant);
            Assert.DoesNotContain("Передать на сервер", longVariant);
        }

        private static List<string> Titles(DataSet toolbar)
        {
            List<string> titles = new List<string>();
            foreach (DataRow row in toolbar.Tables[0].Rows)
            {
                // Toolbar rows are compared by their title column.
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
            // Builds the temporary tables #hdr and #bk and fills one row in each through
            // sp_executesql with parameters. Only the header SUMMA and the line SUMMA come from
            // the arguments; for example, 2500 and 2000 make them disagree.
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
        public void SaveDocumentAnswersControlResultWhenLinesDisagreeWithTotal()
        {
            KSSmartService service = Service();

            // The same script is sent twice, with the fourth argument false and then true. The
            // first save is refused with an error saying the sums do not match; the second goes
            // through and gets control state 1.
            SaveDocumentResult refused = service.SaveDocument(ConnectionString(), PaymentOrder, SaveScript(2500, 2000), false, false);
            SaveDocumentResult passed = service.SaveDocument(ConnectionString(), PaymentOrder, SaveScript(2500, 2000), true, false);

            Assert.Null(refused.Link);
            Assert.Contains("не совпадает", refused.ControlDocumentResult.ErrorMessage);
            Assert.Equal(1, passed.ControlDocumentResult.State);
            Assert.NotNull(passed.Link);
            // The document saved despite the mismatch is deleted, so the shared data stays as
            // loaded.
            Assert.True(service.DeleteDocument(ConnectionString(), "10", passed.Link, "exec DELETE_DOCUMENT @nObject, @nLink").Success);
        }

        [Fact]
        public void PrimaryDocumentUploadedIsServedFromUploads()
        {
            KSSmartService service = Service();
            byte[] scan = Encoding.UTF8.GetBytes("%PDF-1.4 платёжное поручение № 77");

            // The scan is sent compressed. added.Data is the stored file name under uploads, which
            // is fetched next over plain HTTP and then read back through the service.
            ServerQueryResult added = service.AddPrimaryDocument(ConnectionString(), Zipper.Compress(scan), "scan77.pdf", true);
            byte[] downloaded = new WebClient().DownloadData("http://127.0.0.1:" + m_servers.WebPort + "/uploads/" + added.Data);
            ServerQueryResult read = service.GetPrimaryDocument(ConnectionString(), (string)added.Data, false);

            Assert.True(added.Success, added.LogMessage);
            Assert.Equal(scan, downloaded);
            // Both the HTTP download and GetPrimaryDocument must return the original bytes.
            Assert.Equal(scan, read.Data);
        }

        #endregion

        #region Справочники, роспись

        [Fact]
        public void DictionaryListAndUpdatesNameTheSynchronisedDictionaries()
        {
            KSSmartService service = Service();

            DataTable list = Unpack<DataTable>(service.GetDictionaryList(ConnectionString()));
            DataSet updates = Unpack<DataSet>(service.CheckDictionaryUpdates(ConnectionString(), "0"));

            // The bank dictionary must appear both in the dictionary list and among the reported
            // updates.
            Assert.NotEmpty(list.Select("CODE = 'DICTIONARY_BANK'"));
            Assert.NotEmpty(updates.Tables[0].Select("DICT_CODE = 'DICTIONARY_BANK'"));
        }

        [Fact]
        public void RospisSumsPlanDocumentsAndTakesEmptyClassificationValuesAsNull()
        {
            KSSmartService service = Service();

            // Six classification values are passed. The empty last value must be taken as null,
            // and in the second call all six are.
            ServerQueryResult partly = service.GetRospis(ConnectionString(), "1", "", new[] { "901", "0113", "9900000000", "244", "225", "" });
            ServerQueryResult empty = service.GetRospis(ConnectionString(), "1", "", new[] { "", "", "", "", "", "" });

            DataSet data = m_servers.SqlData;
            string[] plans = { "DOCUMENTS_7700248", "DOCUMENTS_0520714", "DOCUMENTS_7700022", "DOCUMENTS_7700023", "DOCUMENTS_0520713" };
            // Recomputes the expected sum from SqlData. It adds up lines matching the five given
            // values with add_bk null, whose header has ACCOUNT 1 and whose object code is one of
            // the plan documents.
            decimal expected = data.Tables["doc_bk"]
                .Select("dep = '901' and div = '0113' and tgt = '9900000000' and exp = '244' and item = '225' and add_bk is null")
                .Where(b =>
                {
                    DataRow h = data.Tables["doc_hdr"].Select("link = " + b["link"]).Single();
                    return h["ACCOUNT"].ToString() == "1" && plans.Contains(data.Tables["objects"].Select("LINK = " + h["object"]).Single()["CODE"]);
                })
                .Sum(b => Convert.ToDecimal(b["SUMMA"], CultureInfo.InvariantCulture));
            // An expected sum of zero would make the comparison below prove nothing.
            Assert.NotEqual(0m, expected);
            // The service returns the sum as invariant-culture text.
            Assert.Equal(expected, decimal.Parse((string)partly.Data, CultureInfo.InvariantCulture));
            // All-empty values give the text 0.
            Assert.Equal("0", empty.Data);
        }

        #endregion

        #region Отчёты

        [Fact]
        public void RegisterOfPaymentOrdersOpensEachDocumentFromItsNumber()
        {
            // The register for links 1 and 3 comes back as HTML text.
            string html = Unpack<string>(Service().CreateReestrReport(ConnectionString(), new[] { "1", "3" }));

            // FormPrint открывает документ строки по атрибутам VFPScriptParams (линк) и VFPScriptObjCode (код схемы)
            Assert.Contains("<span VFPScriptParams=\"1\" VFPScriptObjCode=\"DOCUMENTS_0401002\">1</span>", html);
            Assert.Contains("<span VFPScriptParams=\"3\" VFPScriptObjCode=\"DOCUMENTS_0401002\">3</span>", html);
        }

        #endregion
    }
}
