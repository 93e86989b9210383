/*
 * Tests the document list form against the server fixture. Each test opens a list with OpenList,
 * which waits with PumpUntil until the grid is bound, and then runs list plugins through Run; Run
 * calls the form's private ExecutePlugin with the same call string a toolbar button carries.
 * Documents are prepared either on the server through the web service (SaveOnServer,
 * DeleteOnServer) or as local copies added to the list (SaveLocal), and rows are chosen by setting
 * the check column with Check. RunAnswering answers a plugin's modal dialogs from a timer that
 * ticks inside their message loop.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinToolbars;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Форма списка документов над запущенными заместителями: загрузка схемы, панели инструментов и
    /// строк (документы и справочник), обновление с сервера; плагины списка через обработчик
    /// аргументов самой формы (отметка строк, вид списка, удаление локальных копий, передача на
    /// сервер, удаление документов, примечания выбранных документов)
    /// </summary>
    [Collection("Servers")]
    public class ListTests : IDisposable
    {
        /// <summary>
        /// Object code of the list OpenList opens by default.
        /// </summary>
        private const string PaymentOrders = "DOCUMENTS_0401002";

        /// <summary>
        /// Disposed last in Dispose, after the form.
        /// </summary>
        private readonly ClientSettingsScope m_settings;
        /// <summary>
        /// Replaced by each OpenList call, which disposes the previous form; it is null in Dispose
        /// if a test never opened a list.
        /// </summary>
        private FormDocumentList m_form;

        public ListTests(ServerFixture servers)
        {
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            SmartClientSettings.RefreshDocumentList = false;
            ObjectManager.IsOnline = true;
        }

        public void Dispose()
        {
            if (m_form != null)
                m_form.Dispose();
            m_settings.Dispose();
        }

        #region Помощники

        /// <summary>
        /// Pumps messages every 20 ms until done holds and fails after 60 seconds; unlike
        /// EditTests, open dialogs are not checked here.
        /// </summary>
        private static void PumpUntil(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "Истекло время ожидания формы списка");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Открывает список платежных поручений и ждет привязки строк
        /// </summary>
        private void OpenList()
        {
            OpenList(PaymentOrders, "101");
        }

        private void OpenList(string objectCode, string navigatorLink)
        {
            // Only one list form is open at a time.
            if (m_form != null)
                m_form.Dispose();
            m_form = new FormDocumentList(objectCode, navigatorLink);
            m_form.Show();
            // Waits for binding only, not for rows.
            PumpUntil(() => m_form.DocList != null && m_form.DocList.Grid.DataSource != null);
        }

        private DataTable Rows
        {
            // The grid is bound to a DataSet; its first table holds the check column, the link and
            // the document fields.
            get { return ((DataSet)m_form.DocList.Grid.DataSource).Tables[0]; }
        }

        /// <summary>
        /// Вызывает плагин так же, как кнопка панели инструментов формы
        /// </summary>
        private void Run(string callString)
        {
            // ExecutePlugin is private, so it is found by reflection; an exception thrown by the
            // plugin reaches the test wrapped in TargetInvocationException.
            typeof(FormDocumentList).GetMethod("ExecutePlugin", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(m_form, new object[] { callString, "" });
        }

        private void Check(params string[] links)
        {
            // Sets the check in every row, true only for the given links, so any earlier checks
            // are cleared; links are compared as text.
            foreach (UltraGridRow row in m_form.DocList.Grid.Rows)
                row.Cells[GridUtilities.CheckColumn].Value = links.Contains(row.Cells["link"].Value.ToString());
        }

        private UltraGridRow GridRow(string link)
        {
            // Single throws if the link is missing or appears twice.
            return m_form.DocList.Grid.Rows.Cast<UltraGridRow>().Single(row => row.Cells["link"].Value.ToString() == link);
        }

        /// <summary>
        /// Вызывает плагин, отвечая на его модальные окна: answer получает каждое открытое окно
        /// (подтверждения MessageBox получают "Да")
        /// </summary>
        private void RunAnswering(string callString, Action<Form> answer)
        {
            // Run blocks on the UI thread, so this timer ticks only inside the modal loops the
            // plugin opens.
            System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 100 };
            driver.Tick += delegate
            {
                // The forms are copied to an array because answering may close them; standard
                // message boxes are found by type name and get Yes, and every other modal form
                // goes to answer.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !(f is FormMessage)).ToArray())
                {
                    if (dialog.GetType().Name == "MessageBoxForm")
                        dialog.DialogResult = DialogResult.Yes;
                    else
                        answer(dialog);
                }
            };
            driver.Start();
            try
            {
                Run(callString);
            }
            finally
            {
                // Disposed in finally so no timer is left to answer dialogs of a later test.
                driver.Dispose();
            }
        }

        private static KSSmartService Service()
        {
            // A new service proxy for each call, pointed at AppServer.
            return new KSSmartService { Url = SmartClientSettings.AppServer };
        }

        /// <summary>
        /// Платежное поручение, сохраненное на сервере мимо клиента; возвращает его линк
        /// </summary>
        private static string SaveOnServer(string note)
        {
            // Sends a temporary #hdr table with one header row whose link is 0; the Link of the
            // result is the link the test then uses.
            return Service().SaveDocument(SmartClientSettings.ConnectionString, PaymentOrders,
                "create table #hdr ([link] int, [DATE] datetime, [ACCOUNT] int, [SUMMA] money, [NOTE1] varchar(210)) " +
                "insert into #hdr ([link], [DATE], [ACCOUNT], [SUMMA], [NOTE1]) values (0, '20261211', 1, 100, '" + note + "')",
                true, false).Link;
        }

        private static void DeleteOnServer(string link)
        {
            // Asserts that the server reports success, so cleanup that fails also fails the test.
            Assert.True(Service().DeleteDocument(SmartClientSettings.ConnectionString, "10", link, "exec DELETE_DOCUMENT @nObject, @nLink").Success);
        }

        /// <summary>
        /// Новый локальный документ, добавленный в список
        /// </summary>
        private Document SaveLocal(string note)
        {
            // Created with link "0" and the list, so that after the local save AddDocumentToList
            // puts it into this list's grid.
            Document document = new Document(m_form.DocList.Schema, "0", m_form.DocList);
            document.SetValueToHdrTable("DATE", new DateTime(2026, 12, 11));
            document.SetValueToHdrTable("ACCOUNT", 1);
            document.SetValueToHdrTable("SUMMA", 100m);
            document.SetValueToHdrTable("NOTE1", note);
            // The test stops here if the local save returns false.
            Assert.True(document.SaveToLocal(false));
            document.AddDocumentToList();
            return document;
        }

        #endregion

        [Fact]
        public void ListFormLoadsRefreshesAndOpensDictionaries()
        {
            OpenList();

            // The toolbar manager is read from the form's private field utm.
            UltraToolbarsManager toolbars = UiSteps.Field<UltraToolbarsManager>(m_form, "utm");
            Assert.Equal("Платёжное поручение", m_form.Text);
            // The refresh button's Tag is the call string, the same string passed to Run below.
            Assert.Equal("SmartBudget.GetServerDocumentsList()", toolbars.Tools["btRefresh"].Tag);
            Assert.Equal("Оплата электроэнергии за ноябрь 2026 г.", Rows.Select("link = '2'")[0]["NOTE1"]);
            Assert.Empty(Rows.Select("link = '4'"));
            Assert.True(m_form.DocList.IsCached);

            // обновление с сервера показывает документ, появившийся на сервере
            string added = SaveOnServer("Появилось на сервере");
            Run("SmartBudget.GetServerDocumentsList()");
            // Waits until the reload binds a table that holds the newly added link.
            PumpUntil(() => m_form.DocList.Grid.DataSource != null && Rows.Select("link = " + added).Length == 1);
            // Removed again so the other tests see the fixture's list.
            DeleteOnServer(added);

            // Ctrl+D дважды: два окна отладочного просмотра списка с сервера
            for (int i = 0; i < 2; i++)
                typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_form, new object[] { new KeyPressEventArgs((char)4) });
            FormDebug[] debug = Application.OpenForms.OfType<FormDebug>().ToArray();
            Assert.Equal(2, debug.Length);
            foreach (FormDebug form in debug)
                form.Dispose();

            // без указателя списка форма сообщает об этом и закрывается, список не загружается
            using (FormDocumentList unnamed = new FormDocumentList(PaymentOrders, ""))
            {
                // An empty navigator link raises a message when the form is shown; UiSteps answers
                // it with OK.
                UiSteps.Run(unnamed.Show, UiSteps.Message(DialogResult.OK));
                Assert.Equal(new[] { "Указатель списка не определен." }, UiSteps.Messages);
                // закрытая форма не загружает список (ждем столько, сколько хватает открытой)
                for (DateTime until = DateTime.Now.AddSeconds(5); unnamed.DocList == null && DateTime.Now < until; Thread.Sleep(20))
                    Application.DoEvents();
                Assert.Null(unnamed.DocList);
            }

            // справочник открывается той же формой списка
            OpenList("DICTIONARY_BANK", "111");
            Assert.Equal("Банки", m_form.Text);
            Assert.Equal("ПАО Сбербанк", Rows.Select("CBANK = '044525225'")[0]["BANK_NAME"]);
        }

        [Fact]
        public void GridToolsCheckRowsSaveLayoutAndLocalCopiesAreDeleted()
        {
            OpenList();
            Run("SmartBudget.GridSelectAll()");
            Assert.All(Rows.Rows.Cast<DataRow>(), row => Assert.True((bool)row[GridUtilities.CheckColumn]));
            Run("SmartBudget.GridUnSelectAll()");
            Assert.All(Rows.Rows.Cast<DataRow>(), row => Assert.False((bool)row[GridUtilities.CheckColumn]));

            // пользователь отмечает строку щелчком по флажку, другую - пробелом на её флажке
            UltraGrid grid = m_form.DocList.Grid;
            // One row is checked by a mouse click on its check cell, the other by Space on the
            // active check cell.
            GridMouse.Click(grid, GridRow("1").Cells[GridUtilities.CheckColumn]);
            grid.ActiveCell = GridRow("3").Cells[GridUtilities.CheckColumn];
            GridMouse.Press(grid, Keys.Space);
            // GetSelectedLinks returns the checked links joined by commas; they are sorted because
            // their order is not asserted.
            Assert.Equal(new[] { "1", "3" }, GridUtilities.GetSelectedLinks(m_form.DocList, grid).Split(',').OrderBy(link => link));

            m_form.DocList.Grid.DisplayLayout.Bands[0].Columns["NOTE1"].Hidden = true;
            // The layout is saved with NOTE1 hidden and checked again after the reload below.
            Run("SmartBudget.SaveGridSettings()");

            Document local = SaveLocal("Локальное поручение");
            // список, заново собранный из кэша: с локальным документом и в сохраненном виде
            object bound = m_form.DocList.Grid.DataSource;
            m_form.LoadDocumentListFromCache();
            PumpUntil(() => m_form.DocList.Grid.DataSource != bound);
            Assert.True(m_form.DocList.Grid.DisplayLayout.Bands[0].Columns["NOTE1"].Hidden);
            Assert.Equal("Локальное поручение", Rows.Select(string.Format("link = '{0}'", local.Link))[0]["NOTE1"]);

            Check(local.Link);
            Run("SmartBudget.DeleteLocalDocuments()");
            // Waits until the rebound list no longer holds the deleted local link.
            PumpUntil(() => m_form.DocList.Grid.DataSource != null && Rows.Select(string.Format("link = '{0}'", local.Link)).Length == 0);

            Assert.False(local.IsCached);
            // The server row "1" is left untouched by deleting local copies.
            Assert.Single(Rows.Select("link = '1'"));
        }

        [Fact]
        public void TransferSendsLocalDocumentAndReplacesItsLink()
        {
            OpenList();
            // ничего не отмечено и нет текущей строки: сообщение, а не форма передачи
            m_form.DocList.Grid.ActiveRow = null;
            // With no active row and nothing checked the plugin shows only a message, and no
            // transfer form opens.
            UiSteps.Run(() => Run("SmartBudget.TransferToServer()"), UiSteps.Message(DialogResult.OK));
            Assert.Equal(new[] { "Выберите документы для сохранения" }, UiSteps.Messages);

            Document local = SaveLocal("Передаваемое поручение");
            Check(local.Link);

            RunAnswering("SmartBudget.TransferToServer()", dialog =>
            {
                // The transfer form is closed after sending, so the plugin returns and Run ends.
                UiSteps.Field<Button>(dialog, "btnTransfer").PerformClick();
                dialog.Close();
            });

            DataRow[] sent = Rows.Select("NOTE1 = 'Передаваемое поручение'");
            // The row is found by its note because the transfer replaced its local link with the
            // server's positive link.
            Assert.False(local.IsCached);
            Assert.Single(sent);
            int serverLink = int.Parse(sent[0]["link"].ToString());
            Assert.True(serverLink > 0);
            // новый документ на сервере - в состоянии "Новый", его владелец - пользователь
            DataSet server = (DataSet)((ServerQueryResult)CommonUtils.GetDataSet(SmartClientSettings.ConnectionString,
                "select STATE, OWNER from doc_hdr where link = " + serverLink)).Data;
            Assert.Equal(new object[] { "Новый", "budget" }, server.Tables[0].Rows[0].ItemArray);

            // The sent document is removed so the other tests see the fixture's list.
            DeleteOnServer(serverLink.ToString());
        }

        [Fact]
        public void RegisterAsksBeforeLeavingOutLocalDocuments()
        {
            OpenList();
            Document local = SaveLocal("Не на сервере");
            Check("1", local.Link);
            // Answering No stops the printing, so no print form opens.
            UiSteps.Run(() => Run("SmartBudget.PrintReestr()"), UiSteps.Message(DialogResult.No));
            Assert.Equal(new[] { "Документы не сохраненные на сервер напечатаны не будут.\r\nПродолжить?" }, UiSteps.Messages);
            Assert.Empty(Application.OpenForms.OfType<FormPrint>());
            // The plugin did not touch the local copy, so the test removes it itself.
            local.DeleteFromCache();
        }

        [Fact]
        public void DeleteRemovesLocalAndServerDocumentsChosenInTheDialog()
        {
            string serverLink = SaveOnServer("Удаляемое");
            OpenList();
            Document other = SaveLocal("Второе локальное");

            Check(serverLink, other.Link);
            RunAnswering("SmartBudget.DeleteDocuments()", dialog =>
            {
                // rbAll is chosen before OK; the assertions below expect both the local and the
                // server document to be gone.
                UiSteps.Field<RadioButton>(dialog, "rbAll").Checked = true;
                UiSteps.Field<Button>(dialog, "btnOK").PerformClick();
            });
            PumpUntil(() => m_form.DocList.Grid.DataSource != null && Rows.Select("link = " + serverLink).Length == 0);

            Assert.False(other.IsCached);
            Assert.Empty(Rows.Select(string.Format("link = '{0}'", other.Link)));
            // The server link must be gone from ServerDocList as well as from the bound table.
            Assert.Empty(m_form.DocList.ServerDocList.Select("link = " + serverLink));
        }

        [Fact]
        public void InitialFormOpensTheChosenDocumentsAndClearsChecks()
        {
            OpenList();
            Check("1", "3");
            DataTable shown = null;
            RunAnswering("SmartBudget.EditInitialForm()", dialog =>
            {
                // answer receives every modal form, so it skips any form that is not an edit
                // window with a filled hdr table and is called again on later ticks until one
                // appears.
                FormEdit edit = dialog as FormEdit;
                if (edit == null || edit.Document.Data == null || !edit.Document.Data.Values.Tables.Contains("hdr")
                    || edit.Document.Data.Values.Tables["hdr"].Rows.Count == 0)
                    return;
                // Copied before Close so the rows are still there after the window is disposed.
                shown = edit.Document.Data.Values.Tables["hdr"].Copy();
                edit.Close();
            });

            // The initial form holds one hdr row for each checked document.
            Assert.Equal(new[] { "1", "3" }, shown.Rows.Cast<DataRow>().Select(row => row["link"].ToString()).OrderBy(link => link));
            // After the initial form closes, every check in the list is cleared.
            Assert.All(Rows.Rows.Cast<DataRow>(), row => Assert.False((bool)row[GridUtilities.CheckColumn]));
        }
    }
}
