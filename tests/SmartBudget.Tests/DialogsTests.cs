/*
 * Drives the client's list and document plugins through the same toolbar buttons a user would
 * press, and answers each window they open. Each test opens a payment order list or document with
 * OpenList or OpenDocument. These show the form, then pump messages until its grid, rows and
 * toolbar are loaded. The test then calls UiSteps.Run with a button click and an ordered series of
 * steps, one per window it expects. Run starts a watcher thread that waits for each expected
 * window to be on top and shown, then posts that step's action into the window's message queue, so
 * modal dialogs opened from inside a step are answered too. Results are checked against the
 * database through Select and Marks, or against the document's data and its saved file, while the
 * constructor and Dispose set up and restore the static client settings shared with the Servers
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Диалоги плагинов списка и документа: плагин вызывается как программа его вызывает,
    /// открывающиеся окна (диалоги, сообщения, выбор файла) проходятся по шагам
    /// </summary>
    [Collection("Servers")]
    public class DialogsTests : IDisposable
    {
        /// <summary>
        /// Document code of the payment order list used by most tests; it is also the default code
        /// for OpenDocument.
        /// </summary>
        private const string PaymentOrders = "DOCUMENTS_0401002";
        private readonly ServerFixture m_servers;
        private readonly ClientSettingsScope m_settings;
        /// <summary>
        /// Lan mode as it was when this test instance was created; OpenDocument switches Lan to
        /// true, and Dispose writes this value back so the next test starts in the same mode.
        /// </summary>
        private readonly bool m_lan = SmartClientSettings.Lan;

        /// <summary>
        /// xUnit creates a new instance per test, so every test gets client settings scoped to the
        /// fixture's servers, the password of the budget user and an online object manager before
        /// any form is created.
        /// </summary>
        public DialogsTests(ServerFixture servers)
        {
            m_servers = servers;
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            ObjectManager.IsOnline = true;
        }

        public void Dispose()
        {
            // Forms a test left open, including ones a failed step never closed, are disposed
            // before settings are restored; ToArray copies the collection first because disposing
            // a form removes it from OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
            SmartClientSettings.Lan = m_lan;
            m_settings.Dispose();
        }

        [Fact]
        public void AnalyticMarksAreSetByHandRunUndoneAndReset()
        {
            FormDocumentList list = OpenList(PaymentOrders, "101");
            CheckRows(list, 1, 3);
            // The URGENT row of the marks dialog gets value 1 and the dialog is saved, which must
            // write the mark for both checked documents, 1 and 3.
            UiSteps.Run(() => ClickTool(list, "Проставить признаки"),
                UiSteps.On<FormAnalitics>(f =>
                {
                    UiSteps.Find<UltraGrid>(f, g => true).Rows.Single(r => (string)r.Cells["sign_code"].Value == "URGENT").Cells["value"].Value = "1";
                    Click(f, "Сохранить");
                }));
            Assert.Equal(new[] { "1 URGENT 1", "3 URGENT 1" }, Marks(1, 3));

            // «Автоматически» щелчками из меню «Признаки» в меню «» списка, который уже своих инструментов
            CheckRows(list, 1, 3);
            // At a width of 400 the Признаки menu no longer fits and moves onto the toolbar
            // overflow, so the clicks go through the overflow button, then the menu, then its
            // item, each after the previous drop-down has opened.
            list.Width = 400;
            ToolStripItem signs = FindTool(list, "Признаки");
            Assert.True(signs.IsOnOverflow);
            UiSteps.Run(() =>
            {
                ToolStrips.Click(signs.Owner.OverflowButton);
                ToolStrips.Click(signs);
                ToolStrips.Click(FindTool(list, "Автоматически"));
            }, UiSteps.Message(DialogResult.Yes), UiSteps.Message(DialogResult.OK));
            Assert.False(signs.Owner.OverflowButton.DropDown.Visible);
            Assert.Equal(new[] { "1 CHECKED 1", "1 URGENT 1", "3 CHECKED 1", "3 URGENT 1" }, Marks(1, 3));

            // Rows are checked again before each action because the previous one reloaded the
            // list; undoing automatic marks removes only CHECKED, and the reset then removes the
            // hand-set marks as well.
            CheckRows(list, 1, 3);
            UiSteps.Run(() => ClickTool(list, "Отменить автоматические"), UiSteps.Message(DialogResult.Yes), UiSteps.Message(DialogResult.OK));
            Assert.Equal(new[] { "1 URGENT 1", "3 URGENT 1" }, Marks(1, 3));

            CheckRows(list, 1, 3);
            UiSteps.Run(() => ClickTool(list, "Сбросить"), UiSteps.Message(DialogResult.Yes), UiSteps.Message(DialogResult.OK));
            Assert.Empty(Marks(1, 3));
        }

        [Fact]
        public void ServiceModeSendsChosenDocumentsAndRejectionReasonsAreShown()
        {
            // список в главном окне, как его открывает программа; окно результата - отдельный диалог
            new FormMain().Show();
            FormDocumentList list = OpenList(PaymentOrders, "101");
            // The state of document 3 is read before sending, so the check afterwards can show
            // that only document 1 changes to Отправлен while document 3 keeps this value.
            string before = Select("select STATE from doc_hdr where link = 3").Rows[0][0].ToString();
            CheckRows(list, 1, 3);
            // Exceptions raised on the forms thread while sending are collected instead of shown,
            // and the handler is removed in finally so later tests do not collect into this list.
            List<Exception> errors = new List<Exception>();
            ThreadExceptionEventHandler onError = (sender, e) => errors.Add(e.Exception);
            Application.ThreadException += onError;
            bool inMain = true;
            try
            {
                UiSteps.Run(() => ClickTool(list, "Отправить на исполнение"),
                    UiSteps.Message(DialogResult.Yes),
                    UiSteps.On<FormPrint>(f =>
                    {
                        // Moving the result window and pumping the queue runs its move and layout
                        // handlers; inMain records whether it was opened as an MDI child of the
                        // main window, which the test requires it not to be.
                        f.Location = new System.Drawing.Point(f.Left + 20, f.Top + 20);
                        Application.DoEvents();
                        inMain = f.MdiParent != null;
                        f.Close();
                    }));
            }
            finally
            {
                Application.ThreadException -= onError;
            }
            Assert.False(inMain);
            Assert.Empty(errors);
            Assert.Equal(new[] { "Отправлен", before }, Select("select STATE from doc_hdr where link in (1, 3) order by link").Rows.Cast<DataRow>().Select(r => r[0].ToString()));

            CheckRows(list, 3);
            string reasons = null;
            bool printable = false;
            UiSteps.Run(() => ClickTool(list, "Причины отказа"), UiSteps.On<FormPrint>(f =>
            {
                // The report HTML is read from the form's private m_htmlCode field; the expected
                // row for document 3 holds the state read before sending and the rejection reason.
                reasons = (string)typeof(FormPrint).GetField("m_htmlCode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                // страница передана браузеру - печать доступна
                printable = ((Infragistics.Win.UltraWinToolbars.UltraToolbarsManager)typeof(FormPrint).GetField("utm", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(f)).Tools["printTool"].SharedProps.Enabled;
                f.Close();
            }));
            Assert.Contains("<tr><td>3</td><td>05.12.2026</td><td>" + before + "</td><td>Неверно указан КБК получателя</td></tr>", reasons);
            Assert.True(printable);
        }

        [Fact]
        public void ExchangeFileExportedFromTheListIsImportedBackAsNewDocuments()
        {
            // A unique file name in the temp folder keeps repeated runs apart; finally deletes it
            // whether the test passes or fails.
            string file = Path.Combine(Path.GetTempPath(), "eod_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                FormDocumentList list = OpenList(PaymentOrders, "101");
                CheckRows(list, 1, 2);
                UiSteps.Run(() => ClickTool(list, "Экспорт в файл обмена"), UiSteps.ChooseFile(file), UiSteps.Message(DialogResult.OK));
                // The export is read in code page 1251 with fields split on '|': the first field
                // is the document number and the eighth the payment purpose.
                string[] lines = File.ReadAllLines(file, Encoding.GetEncoding(1251));
                Assert.Equal(new[] { "1", "2" }, lines.Select(l => l.Split('|')[0]));
                Assert.Equal("Оплата по договору № 12 за ремонт кровли", lines[0].Split('|')[7]);

                // те же документы под новыми номерами
                File.WriteAllLines(file, lines.Select(l => "90" + l), Encoding.GetEncoding(1251));
                int[] states = null;
                UiSteps.Run(() => ClickTool(list, "Загрузить из файла обмена"),
                    UiSteps.ChooseFile(file),
                    UiSteps.On<FormEDE>(f =>
                    {
                        // The import dialog lists each parsed document with its STATE; both must
                        // be 0 before Загрузить saves them, and the result window that follows is
                        // closed by the last step.
                        states = UiSteps.Find<UltraGrid>(f, g => true).Rows.Select(r => Convert.ToInt32(r.Cells["STATE"].Value)).ToArray();
                        Click(f, "Загрузить");
                    }),
                    UiSteps.Close<FormPrint>());
                Assert.Equal(new[] { 0, 0 }, states);
                DataTable saved = Select("select number, SUMMA, NOTE1 from doc_hdr where number in ('901', '902') order by number");
                // Amounts are formatted with the invariant culture, so the decimal point in
                // 15000.00 does not depend on the machine's locale.
                Assert.Equal(new[] { "901 15000.00 Оплата по договору № 12 за ремонт кровли", "902 8420.50 Оплата электроэнергии за ноябрь 2026 г." },
                    saved.Rows.Cast<DataRow>().Select(r => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", r[0], r[1], r[2])));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DocumentSettingValueIsSavedForAllAndOwnValuesAreReset()
        {
            FormDocumentList list = OpenList(PaymentOrders, "101");
            string[] shown = new string[2];
            // The first step selects DEFAULT_NOTE in the settings tree, types a value and saves it
            // for all users; switching the user combo to budget then shows that user's own value,
            // which is captured before resetting it for all.
            UiSteps.Run(() => ClickTool(list, "Настройки документа"),
                UiSteps.On<FormDocumentSettings>(f =>
                {
                    TreeView tree = UiSteps.Find<TreeView>(f, t => true);
                    tree.SelectedNode = tree.Nodes.Find("DEFAULT_NOTE", true).Single();
                    UiSteps.Find<TextBox>(f, t => true).Text = "Оплата по счёту";
                    Click(f, "Сохранить");
                    ComboBox users = UiSteps.Find<ComboBox>(f, c => true);
                    users.SelectedIndex = users.Items.IndexOf("budget");
                    shown[0] = UiSteps.Find<TextBox>(f, t => true).Text;
                    Click(f, "Сбросить для всех");
                }),
                UiSteps.Message(DialogResult.Yes),
                UiSteps.On<FormDocumentSettings>(f =>
                {
                    shown[1] = UiSteps.Find<TextBox>(f, t => true).Text;
                    f.Close();
                }));
            Assert.Equal(new[] { "Оплата коммунальных услуг", "Оплата по счёту" }, shown);
            // Exactly one row must remain for the property: the user's own value is gone and the
            // value saved for all is kept.
            Assert.Equal(new[] { "Оплата по счёту" }, Select("select VALUE from set_values where DOC_CODE = 'DOCUMENTS_0401002' and PROP_CODE = 'DEFAULT_NOTE'")
                .Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        }

        [Fact]
        public void OperationOfTheLineIsChosenFromTheDictionaryShownInItsTreeAndReset()
        {
            FormEdit edit = OpenDocument("1");
            // The first bk line is held as a DataRow, so the checks see the changes the plugins
            // make to the document's data directly.
            DataRow line = edit.Document.Data.Values.Tables["bk"].Rows[0];
            UiSteps.Run(() => ClickTool(edit, "Изменить операцию"),
                UiSteps.On<FormDictionaryContent>(f =>
                {
                    UltraGrid grid = UiSteps.Find<UltraGrid>(f, g => true);
                    // справочник - дерево: операция 103 подчинена 101
                    UltraGridRow parent = grid.Rows.Single(r => (string)r.Cells["OPER"].Value == "101");
                    grid.ActiveRow = parent.ChildBands[0].Rows.Single(r => (string)r.Cells["OPER"].Value == "103");
                    // Return is sent through the protected Control.OnKeyDown by reflection; the
                    // test relies on the dictionary form choosing its active row on this key.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { new KeyEventArgs(Keys.Return) });
                }));
            Assert.Equal("103", line["OPER"]);

            string[] tree = null;
            UiSteps.Run(() => ClickTool(edit, "Дерево операции"), UiSteps.On<FormOperationTree>(f =>
            {
                // Each root node is paired with its first child node, so the expected text shows
                // operation 103 under 101.
                tree = UiSteps.Find<TreeView>(f, t => true).Nodes.Cast<TreeNode>().Select(n => n.Text + ": " + n.Nodes[0].Text).ToArray();
                f.Close();
            }));
            Assert.Equal(new[] { "101: 103 Принятие обязательства (Дт 501.13, Кт 502.11)" }, tree);

            // With no steps Run only clicks and pumps messages; the reset must leave OPER as
            // DBNull.
            UiSteps.Run(() => ClickTool(edit, "Сбросить операцию"));
            Assert.Equal(DBNull.Value, line["OPER"]);
        }

        [Fact]
        public void BudgetClassificationOfTheLineIsEditedInItsDialog()
        {
            // поле схемы БК неизвестного типа (элемент управления для него не строится) окну не мешает
            KSSmartService service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString).Service;
            // A field of an unknown type is added to the BC schema before the document opens and
            // deleted after the dialog, so the dialog is built with it present.
            service.ExecutePackedDataSet(SmartClientSettings.ConnectionString, "insert into object_fields (OWNER, FIELD_SET, ORDER_NUMBER, OBJ_CODE, FIELD_DATA, TITLE, visible, FIELD_ALIAS) values ('BUDGET_CLASSIFICATION', 2, 3, 'bk_memo', 'bk_memo', N'Примечание', 1, 'bk')");
            FormEdit edit = OpenDocument("1");
            UltraGrid lines = ((WGrid)edit.Document.Controls.DocumentGridsList[0]).ThisGrid;
            lines.ActiveRow = lines.Rows[0];
            string shown = null;
            UiSteps.Run(() => ClickTool(edit, "Бюджетная классификация"), UiSteps.On<FormBC>(f =>
            {
                UltraGrid grid = UiSteps.Find<UltraGrid>(f, g => true);
                UltraGridRow row = grid.Rows.Single();
                // Visible columns are joined as key=value; the expected string has no bk_memo
                // column, and add_bk shows as empty.
                shown = string.Join(" ", grid.DisplayLayout.Bands[0].Columns.Cast<UltraGridColumn>().Where(c => !c.Hidden).Select(c => c.Key + "=" + row.Cells[c.Key].Value));
                // Changing item from 225 to 226 and pressing ОК must write 226 back to the first
                // line of the document.
                row.Cells["item"].Value = "226";
                Click(f, "ОК");
            }));
            service.ExecutePackedDataSet(SmartClientSettings.ConnectionString, "delete from object_fields where OBJ_CODE = 'bk_memo'");
            Assert.Equal("dep=901 div=0113 tgt=9900000000 exp=244 item=225 add_bk=", shown);
            Assert.Equal("226", edit.Document.Data.Values.Tables["bk"].Rows[0]["item"]);
        }

        [Fact]
        public void AdditionalEntriesAreAddedInTheirDialogAndSavedWithTheDocument()
        {
            FormEdit edit = OpenDocument("1");
            string[] shown = null;
            UiSteps.Run(() => ClickTool(edit, "Дополнительные проводки"), UiSteps.On<FormAdditionalEntries>(f =>
            {
                UltraGrid grid = UiSteps.Find<UltraGrid>(f, g => true);
                // Before adding, the single existing entry is read by column caption: operation
                // 103 with its debit, credit and sum.
                shown = grid.DisplayLayout.Bands[0].Columns.Cast<UltraGridColumn>().Where(c => !c.Hidden)
                    .Select(c => c.Header.Caption + "=" + grid.Rows.Single().Cells[c.Key].Value).ToArray();
                Click(f, "Добавить");
                UltraGridRow added = grid.Rows.Last();
                // операция - из справочника, открытого двойным щелчком по уже активной ячейке
                GridMouse.Click(grid, added.Cells["OPER"]);
                GridMouse.DoubleClickActive(grid, added.Cells["OPER"]);
                GridMouse.Click(grid, added.Cells["SUMMA"]);
                added.Cells["SUMMA"].Value = 500m;
                Click(f, "ОК");
            }), UiSteps.On<FormDictionaryContent>(f =>
            {
                UltraGrid grid = UiSteps.Find<UltraGrid>(f, g => true);
                // Operation 102, a child of 101, is chosen for the new entry; after the dictionary
                // closes, the action goes on to type the sum of 500 and press ОК.
                grid.ActiveRow = grid.Rows.Single(r => (string)r.Cells["OPER"].Value == "101").ChildBands[0].Rows.Single(r => (string)r.Cells["OPER"].Value == "102");
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { new KeyEventArgs(Keys.Return) });
            }));
            Assert.Equal(new[] { "Операция=103", "Дебет=501.13", "Кредит=502.11", "Сумма=15000.00" }, shown);
            DataSet saved = SaveLocally(edit);
            // The saved file must hold the original entry and the added one, both linked to
            // document 1.
            Assert.Equal(new[] { "1 103 15000.00", "1 102 500.00" }, saved.Tables["extra"].Rows.Cast<DataRow>()
                .Select(r => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:0.00}", r["link"], r["OPER"], r["SUMMA"])));
        }

        [Fact]
        public void ActiveCandidateIsMovedToMonitoringAndSavedWithTheJournal()
        {
            // The pay journal is opened by link 60 from navigator 105, waiting until its cand
            // table has rows.
            FormEdit edit = OpenDocument("60", "DOCUMENTS_PAY_JOURNAL", "105", "cand");
            UltraGrid candidates = ((WGrid)edit.Document.Controls["grid_cand"]).ThisGrid;
            candidates.ActiveRow = candidates.Rows.Single(r => (string)r.Cells["number"].Value == "2");
            UiSteps.Run(() => ClickTool(edit, "Перенести в мониторинг"));
            DataSet saved = SaveLocally(edit);
            // Deleted rows are skipped; the last field tells whether link is negative, which is
            // expected only for the row moved to mon, while candidate 2 must no longer be in cand.
            Func<string, string[]> rows = table => saved.Tables[table].Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:0.00} {3}", r["number"], r["CORR_NAME"], r["SUMMA"], Convert.ToInt32(r["link"]) < 0)).ToArray();
            Assert.Equal(new[] { "1 ООО \"Стройсервис\" 15000.00 False" }, rows("cand"));
            Assert.Equal(new[] { "2 АО \"Энергосбыт\" 8420.50 True" }, rows("mon"));
        }

        [Fact]
        public void BasisWithEmptyArgumentIsLookedUpAutomatically()
        {
            FormEdit edit = OpenDocument("1");
            bool shown = false;
            // The plugin command is passed as text with an empty argument to FormEdit's private
            // ExecutePlugin; the test only needs FormBasis to appear.
            UiSteps.Run(() => typeof(FormEdit).GetMethod("ExecutePlugin", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(edit, new object[] { "SmartBudget.ViewBasis('')" }),
                UiSteps.On<FormBasis>(f => { shown = true; f.Close(); }));
            Assert.True(shown);
        }

        [Fact]
        public void RecipientAttributesAreFilledFromTheChosenCorrespondent()
        {
            FormEdit edit = OpenDocument("1");
            DataRow header = edit.Document.Data.Values.Tables["hdr"].Rows[0];
            // CINN, CKPP and CORR_ACCOUNT are cleared first, so the values seen afterwards can
            // only come from the correspondent.
            foreach (string column in new[] { "CINN", "CKPP", "CORR_ACCOUNT" })
                header[column] = DBNull.Value;
            UiSteps.Run(() => ClickTool(edit, "Реквизиты получателя"));
            Assert.Equal("7701000001 770101001 40702810900000000001", string.Join(" ", header["CINN"], header["CKPP"], header["CORR_ACCOUNT"]));
        }

        [Fact]
        public void BudgetAccountChosenInItsDialogIsWrittenToTheDocumentAndShownAgain()
        {
            FormEdit edit = OpenDocument("1");
            List<string> shown = new List<string>();
            // The dialog opens twice: the first pass types the account and the correspondent and
            // saves, the second only reads and exits, so shown gets the values filled in by
            // default and then the saved ones.
            foreach (bool again in new[] { false, true })
            {
                UiSteps.Run(() => ClickTool(edit, "Счёт бюджета"), UiSteps.On<FormBudgetMode>(f =>
                {
                    // документ формы строится в фоне: поля появляются на форме, когда он нарисован
                    for (Stopwatch watch = Stopwatch.StartNew(); UiSteps.Find<Control>(f, c => c.Name == "column_doc_budg_ccorr") == null; Thread.Sleep(20))
                    {
                        // The wait fails after 60 seconds and pumps messages in between, so the
                        // background build can finish on this thread.
                        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Форма счета бюджета не построена");
                        Application.DoEvents();
                    }
                    Document budget = (Document)typeof(FormBudgetMode).GetField("m_formDocument", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                    // форма заполняется из справочника счетов (пустой документ - счетом своего лицевого счета, открытая
                    // снова - сохраненным счетом), загружая его в своем окне ожидания: поля ждет другой поток, не задерживая окна
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        string text = null;
                        // Fields are read through Invoke until both have text; because they are
                        // joined with a space, an empty field leaves a leading or trailing space.
                        // After 30 seconds whatever was read is added anyway.
                        for (Stopwatch watch = Stopwatch.StartNew(); (text == null || text.StartsWith(" ") || text.EndsWith(" ")) && watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
                            text = (string)f.Invoke((Func<string>)(() => budget.Controls["column_doc_budg_account"].Text + " " + budget.Controls["column_doc_budg_ccorr"].Text));
                        shown.Add(text);
                        // BeginInvoke posts the rest back to the form thread, which owns the
                        // controls, without blocking the pool thread.
                        f.BeginInvoke((Action)(() =>
                        {
                            if (again)
                            {
                                ClickTool(f, "Выход");
                                return;
                            }
                            // счет и корреспондент выбираются по введенному тексту, как при уходе из поля
                            foreach (string[] typed in new[] { new[] { "column_doc_budg_account", "407028101" }, new[] { "column_doc_budg_ccorr", "ИФНС" } })
                            {
                                ControlTemplate control = (ControlTemplate)budget.Controls[typed[0]];
                                control.Text = typed[1];
                                // Validate(true) must succeed, picking the entry that matches the
                                // typed text as leaving the field would.
                                Assert.True(control.Validate(true));
                            }
                            ClickTool(f, "Сохранить");
                        }));
                    });
                }));
            }
            DataRow header = edit.Document.Data.Values.Tables["hdr"].Rows[0];
            // baccount and bcorr must hold 2 and 4, the entries matching the typed texts, and the
            // second pass must show them again.
            Assert.Equal("2 4", string.Join(" ", header["baccount"], header["bcorr"]));
            Assert.Equal(new[] { "40204810400000000005 УФК по г. Москве", "40702810100000000002 ИФНС России № 1 по г. Москве" }, shown);
        }

        [Fact]
        public void PrimaryDocumentFilesAreAttachedToTheList()
        {
            string file = Path.Combine(Path.GetTempPath(), "primary_" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "счёт");
            try
            {
                // The list is opened here rather than through OpenList because it may have no rows
                // yet; the wait needs only a data source and the Добавить файлы button.
                UiSteps.UseFormsContext();
                FormDocumentList list = new FormDocumentList("DOCUMENT_MODE_PRIMARY_IMAGE", "103");
                UiSteps.Run(() =>
                {
                    list.Show();
                    for (Stopwatch watch = Stopwatch.StartNew(); ListGrid(list).DataSource == null || FindTool(list, "Добавить файлы") == null; Thread.Sleep(20))
                    {
                        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Список не загрузился");
                        Application.DoEvents();
                    }
                });
                UiSteps.Run(() => ClickTool(list, "Добавить файлы"), UiSteps.On<FormMultiPrimary>(f =>
                {
                    // The file goes straight to the form's AddFiles, with no file dialog.
                    f.AddFiles(new[] { file });
                    f.Comment = "Счёт поставщика";
                    Click(f, "ОК");
                }));
                UltraGridRow row = ListGrid(list).Rows.Single();
                Assert.Equal(file + " Счёт поставщика", row.Cells["filename"].Value + " " + row.Cells["note"].Value);

                // отмеченный файл передается в uploads/ службы
                GridUtilities.SetAllChecks(ListGrid(list), true);
                UiSteps.Run(() => ClickTool(list, "Передать на сервер"), UiSteps.On<FormTransferDocumets>(f =>
                {
                    Click(f, "Передать на сервер");
                    f.Close();
                }));
                // The service stores the upload under uploads with a prefix ending in an
                // underscore, so the pattern accepts any prefix and Single requires exactly one
                // such file.
                string uploaded = Directory.GetFiles(Path.Combine(m_servers.WebRoot, "uploads"), "*_" + Path.GetFileName(file)).Single();
                Assert.Equal("счёт", File.ReadAllText(uploaded));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ChosenDocumentsAreSignedWithTheCertificateOfTheUsersSetting()
        {
            // A new certificate with its private key is put into the user store and its thumbprint
            // is written to the user's CRYPTO_CERT_ID; finally clears the setting to an empty
            // string again.
            SetCertificateSetting(AddCertificate());
            try
            {
                FormDocumentList list = OpenList(PaymentOrders, "101");
                CheckRows(list, 1, 3);
                string[] signers = null;
                UiSteps.Run(() => ClickTool(list, "Подписать"),
                    UiSteps.On<FormCrypto>(f =>
                    {
                        // без сертификата кнопка недоступна: текст формы попадет в сообщение об ошибке теста
                        if (!UiSteps.Find<Button>(f, b => b.Text == "Подписать").Enabled)
                            UiSteps.Messages.Add(UiSteps.Find<Label>(f, l => true).Text);
                        Click(f, "Подписать");
                    }),
                    UiSteps.Message(DialogResult.OK),
                    UiSteps.On<FormCrypto>(f =>
                    {
                        // After the message the signing form shows its signatures, one row per
                        // document with its link and the signer's name.
                        signers = UiSteps.Find<UltraGrid>(f, g => true).Rows.Select(r => r.Cells["link"].Value + " " + r.Cells["user_name"].Value).ToArray();
                        f.Close();
                    }));
                // Only the result message is expected here; if the sign button was disabled, the
                // form's label text was added as well and this check fails showing it.
                Assert.Equal(new[] { "Подписано документов: 2" }, UiSteps.Messages);
                Assert.Equal(new[] { "1 budget", "3 budget" }, signers);
            }
            finally
            {
                SetCertificateSetting("");
            }
        }

        [Fact]
        public void SigningFormOpensForChosenDocumentsWithoutCertificate()
        {
            FormDocumentList list = OpenList(PaymentOrders, "101");
            CheckRows(list, 1, 3);
            string shown = null;
            UiSteps.Run(() => ClickTool(list, "Подписать"), UiSteps.On<FormCrypto>(f =>
            {
                // Label text and button state are joined so one assertion checks both.
                shown = UiSteps.Find<Label>(f, l => true).Text + (UiSteps.Find<Button>(f, b => b.Text == "Подписать").Enabled ? "" : ", подпись недоступна");
                f.Close();
            }));
            // у пользователя нет сертификата (настройка CRYPTO_CERT_ID пуста): подписать нечем
            Assert.Equal("Сертификат [] не найден в хранилище пользователя, подпись недоступна", shown);
        }

        #region Помощники

        /// <summary>
        /// Документ, открытый из списка кнопкой "Открыть" (в сети - без вопроса), со значениями с сервера
        /// </summary>
        private static FormEdit OpenDocument(string link, string code = PaymentOrders, string navigatorLink = "101", string lines = "bk")
        {
            FormDocumentList list = OpenList(code, navigatorLink);
            SmartClientSettings.Lan = true;
            // The row is found by comparing LINK as text, so link must be given as the text the
            // grid holds, for example "1".
            ListGrid(list).ActiveRow = ListGrid(list).Rows.First(r => Convert.ToString(r.Cells["LINK"].Value) == link);
            FormEdit edit = null;
            UiSteps.Run(() =>
            {
                ClickTool(list, "Открыть");
                Stopwatch watch = Stopwatch.StartNew();
                // The document form appears before it is filled, so the loop waits for the form,
                // its Закрыть button and at least one row in the lines table, failing after 60
                // seconds.
                while ((edit = Application.OpenForms.OfType<FormEdit>().FirstOrDefault()) == null || FindTool(edit, "Закрыть") == null
                    || edit.Document.Data.Values.Tables[lines].Rows.Count == 0)
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Документ не открылся");
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            });
            return edit;
        }

        /// <summary>
        /// Значения документа, сохраненного кнопкой "Сохранить", из его локального файла
        /// </summary>
        private static DataSet SaveLocally(FormEdit edit)
        {
            UiSteps.Run(() => ClickTool(edit, "Сохранить"));
            // Save writes the document to DocPath; deserializing that file as DocumentData gives
            // what was actually saved, not the values in memory.
            return ((DocumentData)ObjectSerializer.Deserialize(edit.Document.DocPath, typeof(DocumentData))).Values;
        }

        /// <summary>
        /// Список документов, открытый как из навигатора, после загрузки схемы, панели и строк
        /// </summary>
        private static FormDocumentList OpenList(string code, string navigatorLink)
        {
            // The forms synchronization context is installed before the list is created, so
            // background loading completes on this thread.
            UiSteps.UseFormsContext();
            FormDocumentList list = new FormDocumentList(code, navigatorLink);
            // сообщение об ошибке загрузки закрывается наблюдателем шагов, и тест падает, а не ждет
            UiSteps.Run(() =>
            {
                list.Show();
                WaitLoaded(list);
            });
            return list;
        }

        private static UltraGrid ListGrid(FormDocumentList list)
        {
            return UiSteps.Find<UltraGrid>(list, g => true);
        }

        private static void WaitLoaded(FormDocumentList list)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A list already closed by a load error fails at once, with the collected message
            // texts in the failure.
            Assert.False(list.IsDisposed, "Список закрыт; сообщения: " + string.Join(" | ", UiSteps.Messages));
            // Loaded means the grid has a data source, at least one row and an Обновить button; a
            // list with no rows never counts as loaded and fails after 60 seconds.
            while (!(ListGrid(list)?.DataSource != null && ListGrid(list).Rows.Count > 0 && FindTool(list, "Обновить") != null))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Список не загрузился; сообщения: " + string.Join(" | ", UiSteps.Messages));
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Отмечает строки документов links (после перезагрузки списка)
        /// </summary>
        private static void CheckRows(FormDocumentList list, params int[] links)
        {
            // Waiting first lets a reload started by the previous action replace the rows before
            // they are checked; all checks are cleared, so only the given links stay checked, and
            // links missing from the grid are ignored.
            WaitLoaded(list);
            UltraGrid grid = ListGrid(list);
            GridUtilities.SetAllChecks(grid, false);
            foreach (UltraGridRow row in grid.Rows)
            {
                if (links.Contains(Convert.ToInt32(row.Cells["LINK"].Value)))
                    row.Cells[GridUtilities.CheckColumn].Value = true;
            }
        }

        /// <summary>
        /// Searches all tool strips of the form, or of its MDI parent when it has one, and returns
        /// the first item with exactly this text at any depth, or null.
        /// </summary>
        private static ToolStripItem FindTool(Control form, string title)
        {
            // панели окна в главном окне слиты с его панелью
            foreach (ToolStrip strip in AllControls(((Form)form).MdiParent ?? form).OfType<ToolStrip>())
            {
                ToolStripItem item = FindItem(strip.Items, title);
                if (item != null)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Depth-first: an item's own text is tested before its drop-down items, so a menu and a
        /// nested item with the same text resolve to the menu.
        /// </summary>
        private static ToolStripItem FindItem(ToolStripItemCollection items, string title)
        {
            foreach (ToolStripItem item in items)
            {
                if (item.Text == title)
                    return item;
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                ToolStripItem found = dropDown == null ? null : FindItem(dropDown.DropDownItems, title);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Yields every descendant lazily, each control before its children.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in AllControls(control))
                    yield return child;
            }
        }

        /// <summary>
        /// Нажатие кнопки панели инструментов, как пользователем
        /// </summary>
        private static void ClickTool(Control form, string title)
        {
            ToolStripItem tool = FindTool(form, title);
            Assert.True(tool != null, "Нет кнопки " + title);
            // PerformClick runs the handler synchronously, so a modal window it opens is answered
            // by the steps of the surrounding Run.
            tool.PerformClick();
        }

        private static void Click(Control parent, string text)
        {
            // Find returns null when no button has this exact text, so a missing button ends the
            // test with a NullReferenceException.
            UiSteps.Find<Button>(parent, b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Сертификат с закрытым ключом в хранилище пользователя (средствами Mono); его отпечаток
        /// </summary>
        private static string AddCertificate()
        {
            // Mono не прикрепляет к сертификату хранилища закрытый ключ, одно из чисел которого начинается с нулевого байта
            // (примерно каждый шестидесятый ключ makecert): такой сертификат заменяется новым
            for (int attempt = 1; ; attempt++)
            {
                // Each attempt makes a self-signed PKCS#12 file with the password budget, imports
                // its key and certificate into the current user's My store, and reads the
                // thumbprint from the file.
                string file = Path.Combine(Path.GetTempPath(), "budget_" + Guid.NewGuid().ToString("N") + ".p12");
                try
                {
                    foreach (string[] command in new[]
                    {
                        new[] { "makecert", "-r -n \"CN=budget\" -p12 \"" + file + "\" budget" },
                        new[] { "certmgr", "-importKey -c -p budget My \"" + file + "\"" },
                        new[] { "certmgr", "-add -c -p budget My \"" + file + "\"" },
                    })
                    {
                        using (Process tool = Process.Start(new ProcessStartInfo(command[0], command[1]) { UseShellExecute = false, RedirectStandardOutput = true }))
                        {
                            // Output is read to the end before waiting, so a tool that writes a
                            // lot cannot block on a full pipe.
                            tool.StandardOutput.ReadToEnd();
                            tool.WaitForExit();
                            Assert.True(tool.ExitCode == 0, command[0] + " " + command[1]);
                        }
                    }
                    string thumbprint = new X509Certificate2(file, "budget").Thumbprint;
                    // форма подписи ищет сертификат с ключом в хранилище: он должен быть там до ее открытия
                    if (InUserStore(thumbprint))
                        return thumbprint;
                    // Attempts 1 to 4 go on to a fresh certificate; the fifth without a key in the
                    // store fails the test.
                    Assert.True(attempt < 5, "В хранилище пользователя нет сертификата с ключом " + thumbprint);
                }
                finally
                {
                    // The file is deleted after every attempt; the store already holds what was
                    // imported.
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Есть ли в хранилище пользователя сертификат с этим отпечатком и закрытым ключом
        /// </summary>
        private static bool InUserStore(string thumbprint)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // A match needs both the thumbprint and a private key, since only such a
                // certificate can sign.
                return store.Certificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == thumbprint && c.HasPrivateKey);
            }
        }

        /// <summary>
        /// Настройка пользователя CRYPTO_CERT_ID в базе
        /// </summary>
        private static void SetCertificateSetting(string certId)
        {
            using (SqlConnection connection = new SqlConnection(SmartClientSettings.ConnectionString))
            using (SqlCommand command = new SqlCommand("update user_settings set VALUE = @v where login = @u and CODE = @c", connection))
            {
                // Parameters carry the value, the configured user name and the setting code; an
                // empty value leaves the user with no certificate.
                command.Parameters.AddWithValue("@v", certId);
                command.Parameters.AddWithValue("@u", SmartClientSettings.UserName);
                command.Parameters.AddWithValue("@c", "CRYPTO_CERT_ID");
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Выборка из базы через сервис
        /// </summary>
        private static DataTable Select(string sql)
        {
            ServerResult result = CommonUtils.GetDataSet(SmartClientSettings.ConnectionString, sql);
            // A failed query fails the test with the service's log message; otherwise the first
            // table of the returned data set is used.
            Assert.True(result.Success, result.LogMessage);
            return ((result as ServerQueryResult).Data as DataSet).Tables[0];
        }

        /// <summary>
        /// Аналитические признаки документов: "линк код значение"
        /// </summary>
        private static string[] Marks(params int[] links)
        {
            // Links are joined into the IN list and rows are ordered by link, then code, so
            // document 1 with both marks gives "1 CHECKED 1" before "1 URGENT 1".
            return Select("select link, sign_code, value from doc_signs where link in (" + string.Join(",", links) + ") order by link, sign_code")
                .Rows.Cast<DataRow>().Select(r => string.Format("{0} {1} {2}", r[0], r[1], r[2])).ToArray();
        }

        #endregion
    }

    /// <summary>
    /// Проходит окна, которые открывает действие: шаг ждет своего окна наверху (видимое, последнее
    /// открытое) и выполняется через очередь окна, так что открытые им модальные окна тоже проходятся
    /// </summary>
    internal static class UiSteps
    {
        /// <summary>Тексты показанных сообщений</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Match runs on the watcher thread to decide whether a window is the one this step
        /// expects; Act then runs on that window's own thread.
        /// </summary>
        public sealed class Step
        {
            public Func<Form, bool> Match;
            public Action<Form> Act;
        }

        public static void Run(Action action, params Step[] steps)
        {
            UseFormsContext();
            Messages.Clear();
            // Only the head of the queue is ever tried, so steps are answered strictly in order
            // against the topmost window not yet passed.
            Queue<Step> queue = new Queue<Step>(steps);
            Stopwatch watch = Stopwatch.StartNew();
            bool done = false;
            // окна проверяет отдельный поток: модальные циклы, открытые из завершения фоновых операций, таймеры окон не обслуживают
            HashSet<Form> passed = new HashSet<Form>();
            // окна, на которые ответил шаг
            HashSet<Form> acted = new HashSet<Form>();
            // The watcher checks every 50 ms and stops once done is set in finally below.
            Thread watcher = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(50);
                    // After 90 seconds every visible window, passed ones too, is cancelled and
                    // closed, repeating each second until Run ends.
                    if (watch.Elapsed > TimeSpan.FromSeconds(90))
                    {
                        // шаг не прошел: отменяются все окна, и пройденные тоже, чтобы тест упал, а не ждал
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.IsHandleCreated).ToArray())
                            open.BeginInvoke((Action)(() => { open.DialogResult = DialogResult.Cancel; open.Close(); }));
                        Thread.Sleep(1000);
                        continue;
                    }
                    // отвеченное модальное окно (скрытое или пройденное) закрывается в своем цикле сообщений: пока его
                    // ShowDialog не вернулся (Modal), этот цикл выполнил бы и следующий шаг раньше кода после ShowDialog
                    if (acted.Any(f => f.Modal && (!f.Visible || passed.Contains(f))))
                        continue;
                    // The topmost window is the last visible one in OpenForms with a handle that
                    // is not yet passed, the most recently opened.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.IsHandleCreated && !passed.Contains(f));
                    // окно видно уже во время своей загрузки (Load); шаг ждет его показа (Shown)
                    if (top == null || !(bool)ShownRaised.GetValue(top))
                        continue;
                    lock (queue)
                    {
                        Step step = queue.Count > 0 ? queue.Peek() : null;
                        if (step != null && step.Match(top))
                        {
                            // сообщения и диалоги выбора файла Mono оставляет в списке окон и после ответа
                            if (top.GetType().Assembly == typeof(Form).Assembly)
                                passed.Add(top);
                            // The step leaves the queue before its action runs, so the loop in Run
                            // may stop waiting while the action is only posted; acted then holds
                            // back the next step until a modal window answered here has returned.
                            queue.Dequeue();
                            acted.Add(top);
                            top.BeginInvoke(step.Act, top);
                        }
                        else if (watch.Elapsed > TimeSpan.FromSeconds(60))
                        {
                            // After 60 seconds a window on top that the head step does not expect
                            // is closed, so an unexpected message cannot block the action.
                            top.BeginInvoke((Action)top.Close);
                        }
                    }
                }
            });
            watcher.IsBackground = true;
            watcher.Start();
            try
            {
                // The action runs on the test thread; a modal window it opens blocks it there
                // while the watcher's posted steps run inside that window's loop.
                action();
                // When the action returns without blocking, the remaining steps are driven by
                // pumping messages here for up to 60 seconds.
                while (QueueCount(queue) > 0 && watch.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // A last pump lets work posted by the final step run before checking.
                Application.DoEvents();
            }
            finally
            {
                // The watcher is stopped and joined before the assertion, so no step acts after
                // Run has returned.
                Volatile.Write(ref done, true);
                watcher.Join();
            }
            // The failure text lists the steps left, the messages seen and every open form's type,
            // marked + when visible and - when hidden.
            Assert.True(QueueCount(queue) == 0, string.Format("Не пройдено шагов: {0}; сообщения: {1}; окна: {2}", QueueCount(queue), string.Join(" | ", Messages),
                string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Visible ? "+" : "-")))));
        }

        /// <summary>
        /// Private flag of Form read by reflection to tell whether the Shown event has fired.
        /// </summary>
        private static readonly FieldInfo ShownRaised = typeof(Form).GetField("shown_raised", BindingFlags.NonPublic | BindingFlags.Instance);

        private static int QueueCount(Queue<Step> queue)
        {
            lock (queue)
                return queue.Count;
        }

        /// <summary>
        /// Фоновые операции завершаются в потоке окон, как в программе (Application.Run)
        /// </summary>
        public static void UseFormsContext()
        {
            // Installed only when missing, so repeated calls keep the existing context.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>
        /// Шаг: окно типа T закрывается; закрытие повторяется, пока окно открыто (закрытие во время
        /// его загрузки окно не закрывает)
        /// </summary>
        public static Step Close<T>() where T : Form
        {
            return On<T>(CloseSurely);
        }

        /// <summary>
        /// Closing is re-posted every 200 ms from a pool thread until the form is disposed or
        /// hidden.
        /// </summary>
        private static void CloseSurely(Form form)
        {
            form.Close();
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(200);
                if (!form.IsDisposed && form.Visible)
                    form.BeginInvoke((Action<Form>)CloseSurely, form);
            });
        }

        /// <summary>Шаг: окно типа T</summary>
        public static Step On<T>(Action<T> act) where T : Form
        {
            // Matches by type, so subclasses of T match as well.
            return new Step { Match = f => f is T, Act = f => act((T)f) };
        }

        /// <summary>Шаг: сообщение; запоминает текст и отвечает кнопкой answer (OK, Yes, No)</summary>
        public static Step Message(DialogResult answer)
        {
            return new Step
            {
                Match = f => f.GetType().Name == "MessageBoxForm",
                Act = f =>
                {
                    Messages.Add(MessageText(f));
                    // Setting DialogResult on a modal form ends its ShowDialog with this answer.
                    f.DialogResult = answer;
                }
            };
        }

        private static string MessageText(Form messageBox)
        {
            // msgbox_text is a private field of the message box form; the result is null when it
            // holds no string.
            return messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox) as string;
        }

        /// <summary>Шаг: диалог выбора файла; вводит имя файла и подтверждает</summary>
        public static Step ChooseFile(string fileName)
        {
            return new Step
            {
                Match = f => f.GetType().Name == "DialogForm",
                Act = f =>
                {
                    // The name goes into the plain editable combo box, not a subclass of it, and
                    // the dialog's accept button confirms it.
                    Find<ComboBox>(f, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                    f.AcceptButton.PerformClick();
                }
            };
        }

        /// <summary>Закрытое поле окна (элемент формы, которого нет в её открытых членах)</summary>
        public static T Field<T>(object owner, string name)
        {
            // GetField returns null for an unknown name, so this throws instead of returning a
            // default.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Depth-first over child controls: a control is tested before its own children and the
        /// first match wins; null when nothing matches.
        /// </summary>
        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                T found = control as T;
                if (found != null && match(found))
                    return found;
                found = Find(control, match);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
