/*
 * These tests drive the payment order form and dictionary windows against the shared server
 * fixture and check the values that end up in the fields, grids and server tables. A dialog is
 * answered by WhenShown, which registers an Application.Idle handler before the call that opens
 * it. The handler acts on the window from inside the modal message loop while the test is blocked
 * in that call. Protected key and click handlers are raised through reflection, and PumpUntil
 * pumps messages until a condition holds. Tests that change server tables remove their rows in
 * finally blocks.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinToolTip;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Справочники, макросы и автовычисления: поле документа заполняется из справочника,
    /// загруженного с серверов (запись выбрана в окне или единственная подходящая), и макросом
    /// вызова справочника по кнопке поля; локальные записи справочника банков переживают
    /// обновление с сервера, сохраняются и читаются снова; сумма платежного поручения считается
    /// по строкам бюджетной классификации.
    /// </summary>
    [Collection("Servers")]
    public class DictsTests : IDisposable
    {
        /// <summary>
        /// Created in the constructor and disposed in Dispose; xUnit builds a new class instance
        /// for every test, so each test gets its own scope.
        /// </summary>
        private readonly ClientSettingsScope m_settings;

        /// <summary>
        /// The fixture comes from the "Servers" collection. Password and IsOnline are static and
        /// are set again before every test, so tests in the collection start from the same client
        /// state.
        /// </summary>
        public DictsTests(ServerFixture servers)
        {
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            ObjectManager.IsOnline = true;
        }

        public void Dispose()
        {
            m_settings.Dispose();
        }

        /// <summary>
        /// Когда откроется окно типа T, выполняет над ним действие (модальные окна программы)
        /// </summary>
        private static void WhenShown<T>(Action<T> action) where T : Form
        {
            // Declared as null first so the lambda can refer to itself and unsubscribe.
            EventHandler idle = null;
            idle = (s, e) =>
            {
                // Every idle pass scans the open forms, and the first visible form of type T is
                // taken.
                foreach (Form form in Application.OpenForms)
                {
                    if (form is T && form.Visible)
                    {
                        // Unsubscribing before the action runs makes it fire only once, even when
                        // the action pumps messages itself (PumpUntil, nested dialogs) and raises
                        // Idle again.
                        Application.Idle -= idle;
                        action((T)form);
                        return;
                    }
                }
            };
            // Must be registered before the call that shows the window modally, because Idle is
            // raised by that window's own message loop while the caller waits.
            Application.Idle += idle;
        }

        private static void Press(Control control, Keys key)
        {
            // OnKeyDown is protected, so it is called through reflection. This raises the
            // control's KeyDown handling directly, with no focus or real input; the pickers use it
            // to accept the active row with Return.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { new KeyEventArgs(key) });
        }

        private static UltraGridRow FindRow(UltraGrid grid, string column, string value)
        {
            // Only top-level rows are searched, and cells are compared by their string form. The
            // first match is returned, or null if no row matches.
            foreach (UltraGridRow row in grid.Rows)
                if (Convert.ToString(row.Cells[column].Value) == value) return row;
            return null;
        }

        /// <summary>
        /// Операции, подчиненные строке дерева
        /// </summary>
        private static string[] Children(UltraGridRow row)
        {
            // Reads the OPER cells of the first child band, in grid order.
            return row.ChildBands[0].Rows.Select(child => Convert.ToString(child.Cells["OPER"].Value)).ToArray();
        }

        /// <summary>
        /// "Создать подчинённую" на выбранной строке: операция, сохраненная и закрытая
        /// </summary>
        private static void NewChild(FormDocumentList list, string oper, string name)
        {
            // The click opens the edit form. The loop waits until a visible FormEdit exists and
            // has its save-and-close tool, captures that form in edit, and only then fills the
            // fields.
            ToolStrips.FindTool(list, "btNewChild").PerformClick();
            FormEdit edit = null;
            PumpUntil(() => (edit = Application.OpenForms.OfType<FormEdit>().FirstOrDefault(form => form.Visible)) != null && ToolStrips.FindTool(edit, "btSaveClose") != null);
            edit.Document.Controls["oper"].ThisControl.Text = oper;
            edit.Document.Controls["oper_sname"].ThisControl.Text = name;
            ToolStrips.FindTool(edit, "btSaveClose").PerformClick();
        }

        private static void PumpUntil(Func<bool> done)
        {
            // Polls every 20 ms. If done is already true it returns without pumping; otherwise
            // DoEvents lets queued UI work and WhenShown handlers run. After 60 seconds the
            // assertion fails with the timeout message.
            for (DateTime deadline = DateTime.Now.AddSeconds(60); !done(); Thread.Sleep(20))
            {
                Assert.True(DateTime.Now < deadline, "Истекло время ожидания");
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Новое платежное поручение, нарисованное на форме
        /// </summary>
        private static Document DrawPaymentOrder(Form form)
        {
            // The schema is prepared by its code, and the managed object must exist before
            // ManagedObject is cast to DocumentSchema.
            ObjectManager manager = ObjectManager.PrepareManager(DocumentSchema.PrepareSchema("DOCUMENTS_0401002"));
            Assert.NotNull(manager.GetManagedObject());
            Document document = new Document((DocumentSchema)manager.ManagedObject, "0", null);
            // The panel fills the form, and the form is shown before the document draws its
            // controls into the panel.
            Panel panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            form.Show();
            document.Draw(panel, new UltraToolTipManager(new Container()), false);
            return document;
        }

        [Fact]
        public void AccountFieldTakesTheRecordChosenInPickerOrTheOnlyMatchingOne()
        {
            using (Form form = new Form())
            {
                Document document = DrawPaymentOrder(form);
                // The account field is used in every case below; Text is what is typed and Value
                // is the key of the chosen record.
                ControlTemplate account = (ControlTemplate)document.Controls["caccount"];

                // два счета пользователя подходят: выбор в окне справочника
                WhenShown<FormDictionaryContent>(picker =>
                {
                    UltraGrid grid = UiSteps.Field<UltraGrid>(picker, "ultraGrid");
                    grid.ActiveRow = FindRow(grid, "CACCOUNT", "03123001002");
                    Press(picker, Keys.Return);
                });
                // The typed prefix matches two user accounts, so Validate opens the picker. The
                // handler registered just above makes row 03123001002 active and presses Return,
                // which sets Text to the full account and Value to "2".
                account.Text = "0312300100";
                Assert.True(account.Validate(true));
                Assert.Equal("03123001002", account.Text);
                Assert.Equal("2", account.Value);

                // подходит один счет: берется без окна
                account.Text = "1001";
                // The text matches a single account, so it is taken without a window: Text becomes
                // 03123001001 and Value becomes "1".
                Assert.True(account.Validate(true));
                Assert.Equal("03123001001", account.Text);
                Assert.Equal("1", account.Value);

                // Enter в поле без своего метода справочника открывает справочник, отобранный по тексту
                WhenShown<FormDictionaryContent>(picker =>
                {
                    UltraGrid grid = UiSteps.Field<UltraGrid>(picker, "ultraGrid");
                    grid.ActiveRow = FindRow(grid, "CACCOUNT", "03123001002");
                    Press(picker, Keys.Return);
                });
                account.Text = "0312300100";
                // A '\r' key press raised through the protected OnKeyPress stands for Enter in the
                // field. It opens the picker filtered by the current text, and the handler above
                // picks 03123001002.
                typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(account.ThisControl, new object[] { new KeyPressEventArgs('\r') });
                Assert.Equal("03123001002", account.Text);

                // условие на пустое поле ({cinn}) не сужает список, остальные условия действуют
                account.DictionaryAddParameter = "CACCOUNT = {cinn} AND ACCOUNT = 1";
                account.Text = "0312300";
                // The dictionary is built from the field and its text. Loading comes first, then
                // Filtered applies the added condition. {cinn} is empty, so only ACCOUNT = 1
                // narrows the list and exactly one record is left.
                Dictionary byParameter = new Dictionary(account, account.Text);
                Assert.True(byParameter.GetDictionary());
                byParameter.Filtered = true;
                Assert.Equal(DictionaryState.ONE_RECORD, byParameter.State);

                // условие клиента с пустым значением связи в середине и поля через ", "
                Dictionary byCondition = new Dictionary(account, new DictionaryCallParametres
                {
                    DictionaryCode = "DICTIONARY_PERSONAL_ACCOUNT", Doc = document, DictionaryFields = "ACCOUNT, CACCOUNT",
                    ConditionClient = new ParamRecord { Value = "ACCOUNT = 1 or ACCOUNT = {1} or ACCOUNT = 3", Rel = "1.dep" }
                });
                // GetDictionary has to load the data before Prepare can pick a record from the
                // client condition.
                Assert.True(byCondition.GetDictionary());
                Assert.True(byCondition.Prepare());
                // Values follow the order of DictionaryFields after it is split on ", ", so
                // ACCOUNT "1" comes before CACCOUNT 03123001001.
                Assert.Equal(new[] { "1", "03123001001" }, byCondition.Values);
            }
        }

        [Fact]
        public void NoteButtonRunsItsDictionaryMacroAndFillsTheField()
        {
            using (Form form = new Form())
            {
                // The payment order is drawn only to reach its note1 field.
                ControlTemplate note = (ControlTemplate)DrawPaymentOrder(form).Controls["note1"];
                WhenShown<FormDictionaryContent>(picker =>
                {
                    UltraGrid grid = UiSteps.Field<UltraGrid>(picker, "ultraGrid");
                    grid.ActiveRow = FindRow(grid, "NOTE", "Оплата коммунальных услуг");
                    Press(picker, Keys.Return);
                });
                // button_Click is a non-public handler of WWebTextBox, so note must be that type
                // at runtime or Invoke throws. Null sender and arguments stand for a click on the
                // field's button; the macro opens the picker, and the handler above picks the
                // payment purpose row.
                typeof(WWebTextBox).GetMethod("button_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(note, new object[] { null, null });
                Assert.Equal("Оплата коммунальных услуг", note.Text);
            }
        }

        [Fact]
        public void BankAddedInPickerOutlivesRefreshFromServerAndIsReadBack()
        {
            // This service client changes s_bank directly on the same application server, outside
            // the dictionary.
            KSSmartService service = new KSSmartService { Url = SmartClientSettings.AppServer };
            Dictionary dictionary = new Dictionary("DICTIONARY_BANK");
            // The dictionary must be loaded before Show opens its window at the try block below.
            Assert.True(dictionary.GetDictionary());
            string[] shown = null;
            // This handler runs when dictionary.Show() opens the picker. The nested WhenShown is
            // registered before AddRecord so that the add-bank form, which AddRecord opens
            // modally, gets filled and confirmed.
            WhenShown<FormDictionaryContent>(form =>
            {
                WhenShown<FormAddBank>(bank =>
                {
                    UiSteps.Field<Control>(bank, "bicText").Text = "049999999";
                    UiSteps.Field<Control>(bank, "bankText").Text = "Местный банк";
                    UiSteps.Field<Button>(bank, "ubOK").PerformClick();
                });
                // AddRecord is non-public and is invoked through reflection. It returns after the
                // add form closes with the local bank record added.
                typeof(FormDictionaryContent).GetMethod("AddRecord", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);

                // в том же окне - "»" -> "Обновить с сервера", где появился новый банк; меню закрыто до конца обновления
                service.ExecutePackedDataSet(SmartClientSettings.ConnectionString, "insert into s_bank (LINK, CBANK, BANK_NAME, stamp) values (990, '049888888', N'Новый банк', 990)");
                bool updated = false;
                // The flag is set whatever result the update reports; the empty-dictionary case
                // below checks for Success.
                dictionary.Updated += (sender, result) => updated = true;
                ToolStripItem refresh = ToolStrips.FindTool(form, "refreshTool");
                // The refresh tool sits on the toolbar overflow. The drop-down is opened and
                // clicked, and it must already be closed right after the click, before the update
                // ends.
                Assert.True(refresh.IsOnOverflow);
                refresh.Owner.OverflowButton.ShowDropDown();
                refresh.PerformClick();
                Assert.False(refresh.Owner.OverflowButton.DropDown.Visible);
                PumpUntil(() => updated);
                UltraGrid grid = UiSteps.Field<UltraGrid>(form, "ultraGrid");
                // Keeps the expected codes found in the refreshed grid, in array order. Both are
                // expected: the server row arrived and the local row survived the refresh.
                shown = new[] { "049888888", "049999999" }.Where(bic => FindRow(grid, "CBANK", bic) != null).ToArray();
                // Return accepts the active row and closes the picker, so Show returns true.
                Press(form, Keys.Return);
            });
            try
            {
                Assert.True(dictionary.Show());
            }
            finally
            {
                // Removes the inserted bank even when Show fails or the handler throws.
                service.ExecutePackedDataSet(SmartClientSettings.ConnectionString, "delete from s_bank where LINK = 990");
            }
            Assert.Equal(new[] { "049888888", "049999999" }, shown);

            Dictionary again = new Dictionary("DICTIONARY_BANK");
            Assert.True(again.GetDictionary());
            // A second instance of the same dictionary is read from the cache, not from the
            // server.
            Assert.Equal(LoadedFrom.Cache, again.RecievedFrom);
            Assert.Single(again.DictionaryViewData.Tables[0].Select("CBANK = '049888888'"));
            DataRow[] local = again.DictionaryViewData.Tables[0].Select("CBANK = '049999999'");
            Assert.Single(local);
            Assert.Equal("Местный банк", local[0]["BANK_NAME"]);
            // The locally added bank is read back from the cache still in the Added state, with
            // its name; the server bank is present exactly once.
            Assert.Equal(DataRowState.Added, local[0].RowState);

            // отмечен один банк, активен другой: строка отображения - по отмеченному
            WhenShown<FormDictionaryContent>(form =>
            {
                UltraGrid grid = UiSteps.Field<UltraGrid>(form, "ultraGrid");
                // One row is ticked in the CHECKED column and a different row is made active.
                // DisplayString is built from the ticked record as "code - name".
                GridMouse.Click(grid, FindRow(grid, "CBANK", "044525187").Cells["CHECKED"]);
                grid.ActiveRow = FindRow(grid, "CBANK", "044525225");
                Press(form, Keys.Return);
            });
            Assert.True(again.Show());
            Assert.Equal("044525187 - ВТБ", again.DisplayString);

            // запомненное значение снято и задано снова: в справочнике его запись
            again.CachedValue = new StringDictionary { { "CBANK", "049777777" } };
            // The remembered value is set, cleared with null, and set to a different code. Only
            // the last value's record must be in the view data, exactly once.
            again.CachedValue = null;
            again.CachedValue = new StringDictionary { { "CBANK", "049777776" } };
            Assert.Single(again.DictionaryViewData.Tables[0].Select("CBANK = '049777776'"));

            // справочник без поля документа, отобранный по тексту, ищется по коду открытия
            Dictionary accounts = new Dictionary("DICTIONARY_ACCOUNT");
            // This dictionary has no document field. Once filtered, UpdateControlText narrows it
            // by the given code to a single record.
            Assert.True(accounts.GetDictionary());
            accounts.Filtered = true;
            accounts.UpdateControlText("40702810100000000002");
            Assert.Equal(DictionaryState.ONE_RECORD, accounts.State);

            // окно справочника без данных: "Обновить с сервера" его загружает
            Dictionary empty = new Dictionary("DICTIONARY_BANK");
            // No GetDictionary call, so the window opens without data; the flag becomes true only
            // when the update reports Success.
            bool loaded = false;
            empty.Updated += (sender, result) => loaded = result == OperationResult.Success;
            WhenShown<FormDictionaryContent>(form =>
            {
                ToolStrips.FindTool(form, "refreshTool").PerformClick();
                PumpUntil(() => loaded);
                form.Close();
            });
            // The handler closes the window itself, so Show's result is not checked, only that
            // loading succeeded.
            empty.Show();
            Assert.True(loaded);
        }
    
        [Fact]
        public void ChildOperationsAreCreatedUnderTheirParentsSentTickedAndDeletedWhileTheParentIsNot()
        {
            KSSmartService service = new KSSmartService { Url = SmartClientSettings.AppServer };
            try
            {
                using (FormDocumentList list = new FormDocumentList("DICTIONARY_OPER_PROV", "116"))
                {
                    list.Show();
                    // Waits until the list, its grid data and the create-child tool all exist
                    // before any row is read.
                    PumpUntil(() => list.DocList != null && list.DocList.Grid.DataSource != null && ToolStrips.FindTool(list, "btNewChild") != null);
                    UltraGrid grid = list.DocList.Grid;
                    UltraGridRow parent = FindRow(grid, "OPER", "101");
                    // Operation 101 starts with children 102 and 103 from the server data.
                    Assert.Equal(new[] { "102", "103" }, Children(parent));

                    // мышью по заголовкам строк: "+" раскрывает уровень 101, селектор выбирает 103, "-" закрывает уровень
                    GridMouse.ClickRowHeader(grid, parent, true);
                    // With true the header click lands on the expansion indicator, and with false
                    // on the row selector; these two cases are told apart by the assertions that
                    // follow.
                    Assert.True(parent.Expanded);
                    // Index 1 is 103, given the child order asserted above.
                    UltraGridRow child = parent.ChildBands[0].Rows[1];
                    GridMouse.ClickRowHeader(grid, child, false);
                    Assert.True(child.Selected);
                    Assert.Same(child, grid.ActiveRow);
                    GridMouse.ClickRowHeader(grid, parent, true);
                    Assert.False(parent.Expanded);

                    // "Создать подчинённую" на 101, выбранной по селектору: операция 104, сохраненная и закрытая, - под 101
                    GridMouse.ClickRowHeader(grid, parent, false);
                    // 101 is selected by its selector, so the new operation 104 is created, saved
                    // and closed under it.
                    NewChild(list, "104", "Возврат подотчёта");
                    Assert.Equal(new[] { "102", "103", "104" }, Children(parent));
                    // "Обновить": неотправленная 104 остается под 101
                    object shownData = list.DocList.Grid.DataSource;
                    ToolStrips.FindTool(list, "btRefresh").PerformClick();
                    PumpUntil(() => list.DocList.Grid.DataSource != shownData && list.DocList.Grid.DataSource != null);
                    // Refresh rebuilds the rows, so the old parent row is stale and 101 is looked
                    // up again.
                    parent = FindRow(list.DocList.Grid, "OPER", "101");
                    Assert.Equal(new[] { "102", "103", "104" }, Children(parent));

                    // на 103 - 105; "Передать на сервер" отмеченных 104 и 105 (список после передачи не перечитывается)
                    list.DocList.Grid.ActiveRow = parent.ChildBands[0].Rows[1];
                    NewChild(list, "105", "Возврат займа");
                    // Ticks the check column of 104 and 105, which the transfer sends.
                    foreach (UltraGridRow row in GridUtilities.GetRowsByLinks(list.DocList.Grid, "OPER", new[] { "104", "105" }))
                        row.Cells[GridUtilities.CheckColumn].Value = true;
                    // A static setting: the list is not reread after the transfer, so the rows
                    // stay as they were.
                    SmartClientSettings.RefreshDocumentList = false;
                    UiSteps.Run(() => ToolStrips.FindTool(list, "btTransfer").PerformClick(), UiSteps.On<FormTransferDocumets>(transfer =>
                    {
                        UiSteps.Field<Button>(transfer, "btnTransfer").PerformClick();
                        transfer.Close();
                    }));
                    // Joins each new operation to its parent through LINK_SELF. The pairs are
                    // compared sorted: 104 under 101 and 105 under 103.
                    DataSet sent = Utils.UnPackData<DataSet>((byte[])service.ExecutePackedDataSet(SmartClientSettings.ConnectionString,
                        "select c.OPER, p.OPER from s_oper c join s_oper p on p.LINK = c.LINK_SELF where c.OPER in ('104', '105')").Data);
                    Assert.Equal(new[] { "104 101", "105 103" }, sent.Tables[0].Rows.Cast<DataRow>().Select(row => row[0] + " " + row[1]).OrderBy(pair => pair));

                    // "Удалить" до "Обновить": отправленная 105 удаляется и с сервера; уровни приняты, как после
                    // сохранения открытой записи (AddDocument): уровень 105 скрыт, проверка удаления 101 ее пропускает
                    ((DataSet)list.DocList.Grid.DataSource).AcceptChanges();
                    list.DocList.Grid.ActiveRow = GridUtilities.GetRowsByLinks(list.DocList.Grid, "OPER", new[] { "105" }).Single();
                    UiSteps.Run(() => ToolStrips.FindTool(list, "btDelete").PerformClick(), UiSteps.Message(DialogResult.Yes));
                    // After 105, the only row at its level, is deleted, the Level2 band is hidden.
                    Assert.True(list.DocList.Grid.DisplayLayout.Bands["Level2"].Hidden);
                    list.DocList.Grid.ActiveRow = parent;
                    UiSteps.Run(() => ToolStrips.FindTool(list, "btDelete").PerformClick(), UiSteps.Message(DialogResult.OK));
                    // The delete check on 101 skips the hidden level but still finds 104 under it,
                    // so exactly one refusal message is shown.
                    Assert.Equal("Нельзя удалить запись 101\r\n Есть подчиненные записи", Assert.Single(UiSteps.Messages));

                    // в окне справочника - дерево: 104 под 101
                    Dictionary operations = new Dictionary("DICTIONARY_OPER_PROV");
                    Assert.True(operations.GetDictionary());
                    string[] shown = null;
                    WhenShown<FormDictionaryContent>(picker =>
                    {
                        // The picker's tree is read for 101's children, and the window is closed
                        // without a choice.
                        shown = Children(FindRow(UiSteps.Field<UltraGrid>(picker, "ultraGrid"), "OPER", "101"));
                        picker.Close();
                    });
                    operations.Show();
                    Assert.Equal(new[] { "102", "103", "104" }, shown);

                    // "Удалить" в обновленном списке: запись нижнего уровня (104) удаляется и с сервера, 101 с подчиненными - нет
                    ToolStrips.FindTool(list, "btRefresh").PerformClick();
                    UltraGridRow sent104 = null;
                    // Waits for the refreshed grid to show 101 with a child whose LINK cell is
                    // "104"; parent and sent104 are both captured inside the condition.
                    PumpUntil(() => (parent = FindRow(list.DocList.Grid, "OPER", "101")) != null
                                    && (sent104 = parent.ChildBands[0].Rows.SingleOrDefault(row => Convert.ToString(row.Cells["LINK"].Value) == "104")) != null);
                    list.DocList.Grid.ActiveRow = sent104;
                    UiSteps.Run(() => ToolStrips.FindTool(list, "btDelete").PerformClick(), UiSteps.Message(DialogResult.Yes));
                    // 104 is removed from the tree, and 101 still cannot be deleted because 102
                    // and 103 remain.
                    Assert.Equal(new[] { "102", "103" }, Children(parent));
                    list.DocList.Grid.ActiveRow = parent;
                    UiSteps.Run(() => ToolStrips.FindTool(list, "btDelete").PerformClick(), UiSteps.Message(DialogResult.OK));
                    Assert.Equal("Нельзя удалить запись 101\r\n Есть подчиненные записи", Assert.Single(UiSteps.Messages));
                    DataSet left = Utils.UnPackData<DataSet>((byte[])service.ExecutePackedDataSet(SmartClientSettings.ConnectionString,
                        "select OPER from s_oper where OPER in ('101', '104', '105')").Data);
                    // Of the three operations, only 101 is left on the server.
                    Assert.Equal("101", Assert.Single(left.Tables[0].Rows.Cast<DataRow>())["OPER"]);
                }
            }
            finally
            {
                // Removes 104 and 105 from the server whatever happened in the test.
                service.ExecutePackedDataSet(SmartClientSettings.ConnectionString, "delete from s_oper where OPER in ('104', '105')");
            }
        }

        [Fact]
        public void PaymentOrderSumFollowsItsBudgetLines()
        {
            using (Form form = new Form())
            {
                Document document = DrawPaymentOrder(form);
                UltraGrid grid = (UltraGrid)document.Controls["grid_bk"].ThisControl;
                // Rows are added to the document's bk table, and the grid shows them as rows 0 and
                // 1.
                DataTable lines = document.Data.Values.Tables["bk"];
                lines.Rows.Add(lines.NewRow());
                lines.Rows.Add(lines.NewRow());
                grid.Rows[0].Cells["SUMMA"].Value = 100m;
                grid.Rows[1].Cells["SUMMA"].Value = 50.5m;
                // The sum field follows the lines: 100 + 50.5 = 150.5, read back with double.Parse
                // in the current culture.
                Assert.Equal(150.5, double.Parse(document.Controls["doc_summa"].Text));

                // строка из констант в кавычках (с пробелами у "+") и полей, одно поле дважды,
                // разбирается обратно по константам
                ControlTemplate note = (ControlTemplate)document.Controls["note1"];
                // The private string expression of note1 is replaced through reflection before the
                // calculation object is built from it.
                typeof(ControlTemplate).GetField("m_autoStrCalculation", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(note, "'№ ' + NOMER + ' от ' + DATA + ' (' + DATA + ')'");
                // The calculation type is not public, so it is created by name from the assembly
                // that holds AutoCalculationBase, taking the document and the field.
                object text = Activator.CreateInstance(typeof(AutoCalculationBase).Assembly.GetType("VALSANO.Web.SmartBudget.Classes.AutoStrCalculation"), document, note);
                StringDictionary parsed = (StringDictionary)text.GetType().GetMethod("ParseValue").Invoke(text, new object[] { "№ 15 от 01.02.2026 (01.02.2026)" });
                // Split on the quoted constants, "№ 15 от 01.02.2026 (01.02.2026)" gives NOMER
                // "15" and DATA "01.02.2026", which appears twice with the same value. Next, a
                // calculation naming a missing column through the bk alias must not react to that
                // table's SUMMA column.
                Assert.Equal(new[] { "15", "01.02.2026" }, new[] { parsed["NOMER"], parsed["DATA"] });
                // поле таблицы строк, названное через её псевдоним, не отзывается на другие её столбцы
                Assert.False(new AutoCalculationBase(document, note, "bk.NOTHING").Contains(lines.Columns["SUMMA"]));
            }
        }

        [Fact]
        public void ChosenBudgetLineGetsItsAllocationAndRemainderFromTheServer()
        {
            using (Form form = new Form())
            {
                Document document = DrawPaymentOrder(form);
                ControlTemplate account = (ControlTemplate)document.Controls["caccount"];
                account.Text = "1001";
                // Typing "1001" selects the single matching account 1 without a picker; its budget
                // data is what the line below is checked against.
                Assert.True(account.Validate(true));
                WGrid lines = (WGrid)document.Controls["grid_bk"];
                // AddRow returns the new grid row, and its sum of 1000 is set before the
                // classification is chosen.
                UltraGridRow row = lines.AddRow();
                row.Cells["SUMMA"].Value = 1000m;

                // строка бюджетной классификации выбрана в справочнике двойным щелчком по ячейке
                WhenShown<FormDictionaryContent>(picker =>
                {
                    UltraGrid grid = UiSteps.Field<UltraGrid>(picker, "ultraGrid");
                    grid.ActiveRow = FindRow(grid, "NAME", "Ремонт зданий");
                    Press(picker, Keys.Return);
                });
                // A double click on the dep cell opens the classification picker, and the handler
                // above accepts the row named for building repairs.
                GridMouse.DoubleClick(lines.ThisGrid, row.Cells["dep"]);

                // роспись счета 1 по 901 0113 9900000000 244 225: 300000 + изменение 25000
                Assert.Equal(new[] { "901", "0113", "9900000000", "244", "225" },
                    new[] { "dep", "div", "tgt", "exp", "item" }.Select(column => row.Cells[column].Text));
                // The allocation is 300000 plus a change of 25000, which gives 325000.
                Assert.Equal(325000m, Convert.ToDecimal(row.Cells["ROSPIS"].Value));
                // The remainder is 325000 less this line's own sum of 1000, which gives 324000.
                Assert.Equal(324000m, Convert.ToDecimal(row.Cells["OSTATOK"].Value));
            }
        }
    }
}
