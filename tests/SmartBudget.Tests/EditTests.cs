/*
 * Drives the payment-order document window from end to end, using the same toolbar buttons and
 * keys a user would, against the server fixture. The constructor switches the client to online LAN
 * mode, opens the list form, and waits until its grid has rows and its toolbar is built. Each test
 * then opens edit windows through OpenEdit and pumps the message loop through WaitFor or Click.
 * Every half second the timer m_guard closes any modal window other than message and edit forms
 * and records it in m_dialogs, and WaitFor fails as soon as that list is not empty. Dispose
 * disposes every open form and the guard, then restores the LAN flag and the scoped settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using Xunit;
using static SmartBudget.Tests.ToolStrips;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Окно документа из списка платёжных поручений: создание и сохранение, открытие с сервера,
    /// строки расшифровки (и строка в своей форме), отладочный просмотр, закрытие, копии, быстрый платёж.
    /// Кнопки панелей инструментов (из данных заместителя SQL Server) нажимаются как пользователем;
    /// неожиданное окно сообщения закрывается и валит тест.
    /// </summary>
    [Collection("Servers")]
    public class EditTests : IDisposable
    {
        /// <summary>
        /// Object code of the list opened in the constructor; the quick payment test uses the same
        /// code in its server query.
        /// </summary>
        private const string PaymentOrders = "DOCUMENTS_0401002";

        /// <summary>
        /// Scope over the client settings built from the fixture; it is disposed last, after the
        /// settings changed here are restored.
        /// </summary>
        private readonly ClientSettingsScope m_settings;
        /// <summary>
        /// Read in the field initializer, before the constructor sets Lan to true, so Dispose can
        /// put back the value the process had.
        /// </summary>
        private readonly bool m_lan = SmartClientSettings.Lan;
        /// <summary>
        /// Title and text of each window that Dismiss closed; an empty list means no unexpected
        /// window appeared, and tests that expect a question clear it afterwards.
        /// </summary>
        private readonly List<string> m_dialogs = new List<string>();
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so the guard only acts while messages are
        /// pumped: inside WaitFor, Click, Press or a modal loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer m_guard = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// List form shared by the tests of one instance; documents are opened from its toolbar.
        /// </summary>
        private readonly FormDocumentList m_list;

        public EditTests(ServerFixture servers)
        {
            // Created first so the password and mode set next fall inside the scope that Dispose
            // undoes.
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            // В сети документ с сервера открывается без вопроса
            SmartClientSettings.Lan = true;
            ObjectManager.IsOnline = true;
            m_guard.Tick += delegate
            {
                // The forms are copied to an array because Dismiss closes forms while the query
                // runs; message forms and edit windows are never dismissed here, because the tests
                // handle them.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !(f is FormMessage) && !(f is FormEdit)).ToArray())
                {
                    Dismiss(dialog);
                }
            };
            m_guard.Start();
            m_list = new FormDocumentList(PaymentOrders, "101");
            m_list.Show();
            // Waits until the grid exists, has rows and the toolbar holds btNew, so the first
            // Click never looks up a tool that is not built yet.
            WaitFor(() => m_list.DocList != null && m_list.DocList.Grid.Rows.Any() && FindTool(m_list, "btNew") != null, "список документов");
        }

        public void Dispose()
        {
            // Copied first because disposing a form removes it from OpenForms; this also disposes
            // edit windows a test left open, such as the one whose close was cancelled.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Dispose();
            }
            // Settings are restored only after the forms are gone, in the reverse order of the
            // constructor.
            m_guard.Dispose();
            SmartClientSettings.Lan = m_lan;
            m_settings.Dispose();
        }

        [Fact]
        public void NewDocumentFromListIsEditedSavedIntoListAndClosed()
        {
            FormEdit edit = OpenEdit(() => Click(m_list, "btNew"));
            // A new document's link starts with a minus sign, unlike the server links "1" and "2"
            // used below.
            Assert.StartsWith("-", edit.Document.Link);

            edit.Document.Controls["note1"].ThisControl.Text = "Оплата услуг связи";
            Click(edit, "btSave");

            Assert.Empty(m_dialogs);
            // The saved XML file is read back through the serializer, so the assertion checks what
            // was written, not the text still held by the control.
            DataSet saved = ((DocumentData)ObjectSerializer.Deserialize(edit.Document.DocPath, typeof(DocumentData))).Values;
            Assert.Equal("Оплата услуг связи", saved.Tables["hdr"].Rows[0]["NOTE1"]);
            // Exactly one grid row carries the new link, so saving added the document to the list
            // once.
            Assert.Single(m_list.DocList.Grid.Rows, r => Convert.ToString(r.Cells["link"].Value) == edit.Document.Link);
            // столбец строк, скрытый пользователем, остаётся скрытым: раскладка документа сохраняется при закрытии
            ((WGrid)edit.Document.Controls["grid_bk"]).ThisGrid.DisplayLayout.Bands[0].Columns["add_bk"].Hidden = true;

            // Сохранённый документ закрывается по Esc без вопроса
            Press(edit, (char)27);
            // Char 27 is Esc; after the save there is no question, so m_dialogs must still be
            // empty.
            WaitFor(() => edit.IsDisposed, "закрытие документа");
            Assert.Empty(m_dialogs);
            FormEdit next = OpenEdit(() => Click(m_list, "btNew"));
            // Uses WaitFor rather than an assertion, because the layout may be applied after the
            // window first appears.
            WaitFor(() => ((WGrid)next.Document.Controls["grid_bk"]).ThisGrid.DisplayLayout.Bands[0].Columns["add_bk"].Hidden, "сохранённая раскладка строк");
        }

        [Fact]
        public void EditDocumentOpensServerDocumentAndLinesAreAddedAndDeleted()
        {
            // Row "1" is a server document; btEdit opens the active row.
            ActivateRow("1");
            FormEdit edit = OpenEdit(() => Click(m_list, "btEdit"));
            // Values arrive after the window appears, so the test waits for a non-empty note
            // before reading it.
            WaitFor(() => edit.Document.Controls["note1"].ThisControl.Text != string.Empty, "значения документа с сервера");

            Assert.Equal("1", edit.Document.Link);
            Assert.Equal("Оплата по договору № 12 за ремонт кровли", edit.Document.Controls["note1"].ThisControl.Text);
            // подпись поля - слева от него
            ControlTemplate note = (ControlTemplate)edit.Document.Controls["note1"];
            Assert.Equal("Назначение платежа", note.ControlLabel.Text);
            Assert.Same(note.ThisControl.Parent, note.ControlLabel.Parent);
            // Both controls share one parent, so their coordinates compare directly: the label
            // ends at or before the field's left edge.
            Assert.True(note.ControlLabel.Right <= note.ThisControl.Left);
            DataTable lines = edit.Document.Data.Values.Tables["bk"];
            Assert.Equal(1, lines.Rows.Count);

            // Ctrl+D - отладочный просмотр данных документа
            Press(edit, (char)4);
            // Char 4 is Ctrl+D; the debug window's first control is a DataGrid bound to the very
            // DataSet of the document.
            Assert.Same(edit.Document.Data.Values, ((DataGrid)Application.OpenForms.OfType<FormDebug>().Single().Controls[0]).DataSource);

            // сумма документа следует за строками: добавленная строка 3000 и её удаление
            Click(edit, "btAddLine");
            Assert.Equal(2, lines.Rows.Count);
            ((WGrid)edit.Document.Controls["grid_bk"]).ThisGrid.Rows[1].Cells["SUMMA"].Value = 3000m;
            // The server line holds 15000, so 3000 on the new line gives 18000, and deleting that
            // active line gives 15000 again.
            Assert.Equal(18000, double.Parse(edit.Document.Controls["doc_summa"].Text));
            Click(edit, "btDelLine");
            Assert.Equal(1, lines.Rows.Count);
            Assert.Equal(15000, double.Parse(edit.Document.Controls["doc_summa"].Text));

            // Строка по своей форме (alias): новая форма строки пишет в грид, повторно открывается та же строка
            FormEdit line = OpenEdit(() => Click(edit, "btAddAlias"));
            line.Document.Controls["dep"].ThisControl.Text = "902";
            Click(line, "btSaveClose");
            WaitFor(() => line.IsDisposed, "закрытие формы строки");
            // Save-and-close of the line form wrote its values into a second row of bk.
            Assert.Equal(2, lines.Rows.Count);
            Assert.Equal("902", lines.Rows[1]["dep"]);
            // The row just added is still current, so the line form reopens with its value 902.
            line = OpenEdit(() => Click(edit, "btEditAlias"));
            Assert.Equal("902", line.Document.Controls["dep"].ThisControl.Text);
            Press(line, (char)27);
            Click(edit, "btDelAlias");
            Assert.Equal(1, lines.Rows.Count);
            // No save question was recorded, so Esc on the unchanged line form closed it without
            // asking.
            Assert.Empty(m_dialogs);

            // Строка с сервера (без своего документа) открывается в своей форме со значениями строки
            UltraGrid bk = ((WGrid)edit.Document.Controls["grid_bk"]).ThisGrid;
            // Only the server row with dep 901 remains; it has no line document of its own, so the
            // form is filled from the row's values.
            bk.ActiveRow = bk.Rows.Single();
            line = OpenEdit(() => Click(edit, "btEditAlias"));
            Assert.Equal("901", line.Document.Controls["dep"].ThisControl.Text);
            Press(line, (char)27);

            // В гриде, отсортированном по сумме, добавленная строка (пустая сумма - первая) становится активной и удаляется она же
            bk.DisplayLayout.Bands[0].SortedColumns.Add("SUMMA", false);
            Click(edit, "btAddLine");
            Assert.Same(lines.Rows[1], bk.ActiveRow.ListObject.Row);
            Click(edit, "btDelLine");
            Assert.Equal(15000m, Convert.ToDecimal(Assert.Single(lines.Rows.Cast<DataRow>())["SUMMA"]));
            // Enter в последней ячейке последней строки добавляет строку и переходит в её первую ячейку
            bk.ActiveCell = bk.Rows.Single().Cells[bk.DisplayLayout.Bands[0].Columns["SUMMA"].GetRelatedVisibleColumn(VisibleRelation.Last)];
            // Edit mode is entered first so that Enter is taken as an editing key of the active
            // cell.
            bk.PerformAction(UltraGridAction.EnterEditMode);
            Press(bk, '\r');
            Assert.Same(lines.Rows[1], bk.ActiveCell.Row.ListObject.Row);
            Click(edit, "btDelLine");
            Assert.Equal(1, lines.Rows.Count);
            Assert.Empty(m_dialogs);

            // Изменённый документ при закрытии спрашивает о сохранении; отказ (Cancel) оставляет его открытым
            Press(edit, (char)27);
            Assert.Contains("Сохранить измененные данные?", Assert.Single(m_dialogs));
            Assert.False(edit.IsDisposed);
            // The expected question is removed from m_dialogs; the window that stays open is
            // disposed in Dispose.
            m_dialogs.Clear();
        }

        [Fact]
        public void ServerDocumentIsCopiedBasedOnItAndToDrafts()
        {
            const string note = "Оплата электроэнергии за ноябрь 2026 г.";
            ActivateRow("2");
            // The copy gets a local link and the note of document "2".
            FormEdit copy = OpenEdit(() => Click(m_list, "btLinkedbtCopyMenu"));
            WaitFor(() => copy.Document.Controls["note1"].ThisControl.Text != string.Empty, "значения копии");
            Assert.StartsWith("-", copy.Document.Link);
            Assert.Equal(note, copy.Document.Controls["note1"].ThisControl.Text);

            // Копия исполненного документа, переданная на сервер, - новый документ пользователя, и он удаляется
            Click(copy, "btSave");
            // Only the copy's row is checked, so the transfer sends nothing else.
            foreach (UltraGridRow row in m_list.DocList.Grid.Rows)
                row.Cells[GridUtilities.CheckColumn].Value = Convert.ToString(row.Cells["link"].Value) == copy.Document.Link;
            string sent = null;
            // The guard is stopped so it cannot close the transfer form, which UiSteps drives
            // itself.
            m_guard.Stop();
            UiSteps.Run(() => Click(m_list, "btTransfer"), UiSteps.On<FormTransferDocumets>(transfer =>
            {
                UiSteps.Field<Button>(transfer, "btnTransfer").PerformClick();
                // The text after the '=' of the single ReplaceLinks entry is taken as the server
                // link and used in the query below.
                sent = transfer.ReplaceLinks.Single().Split('=')[1];
                transfer.Close();
            }));
            m_guard.Start();
            DataTable server = ((DataSet)((ServerQueryResult)CommonUtils.GetDataSet(SmartClientSettings.ConnectionString,
                "select STATE, OWNER from doc_hdr where link = " + sent)).Data).Tables[0];
            Assert.Equal(new object[] { "Новый", "budget" }, server.Rows[0].ItemArray);
            // The sent copy is deleted through a Document built for the same schema and link, so
            // the server data stay as the fixture had them.
            Assert.True(new Document(m_list.DocList.Schema, sent, null).DeleteFromServer().Success);

            // Черновик (схема DOCUMENTS_T0401002) сохраняется локально, без окна
            Click(m_list, "btToDraftbtCopyMenu");
            string draft = null;
            // Polls for any file under DataPath, searching subfolders too, whose name holds the
            // draft schema followed by '#'.
            WaitFor(() => (draft = Directory.GetFiles(SmartClientSettings.DataPath, "*DOCUMENTS_T0401002#*.xml", SearchOption.AllDirectories).FirstOrDefault()) != null, "черновик");
            DataSet values = ((DocumentData)ObjectSerializer.Deserialize(draft, typeof(DocumentData))).Values;
            Assert.Equal(note, values.Tables["hdr"].Rows[0]["NOTE1"]);
            Assert.Empty(m_dialogs);
        }

        [Fact]
        public void QuickPaymentIsSavedAndExecutedOnServerAndItsFormCloses()
        {
            // Форма быстрого платежа модальна: пользователь действует в её цикле сообщений.
            // Второй платёж сохраняется ответом "Да" на вопрос при закрытии: форма ждёт конца сохранения
            foreach (bool byClose in new[] { false, true })
            {
                // Set once, to the first edit form that has a save button.
                FormEdit quick = null;
                bool openWhileSaving = false;
                int ticks = 0;
                // A second timer plays the user: Click blocks in the quick payment form's modal
                // loop until it closes, and this timer ticks inside that loop.
                System.Windows.Forms.Timer user = new System.Windows.Forms.Timer { Interval = 300 };
                user.Tick += delegate
                {
                    // The message box form is found by type name; answering Yes accepts the save
                    // question of the second pass.
                    Form question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    FormEdit form = Application.OpenForms.OfType<FormEdit>().FirstOrDefault();
                    ToolStripItem save = form == null ? null : FindTool(form, "saveButton");
                    if (question != null)
                    {
                        question.DialogResult = DialogResult.Yes;
                        // The guard is restarted once the question is answered, after being
                        // stopped when Close was queued.
                        m_guard.Start();
                    }
                    else if (++ticks > 200 && form != null)
                        form.Close();
                    else if (quick == null && save != null)
                    {
                        quick = form;
                        form.Document.Controls["doc_summa"].ThisControl.Text = "500";
                        form.Document.Controls["note1"].ThisControl.Text = "Быстрый платёж";
                        if (!byClose)
                            save.PerformClick();
                        else
                        {
                            // на вопрос о сохранении отвечает пользователь, не сторож окон
                            m_guard.Stop();
                            // Close runs after this tick returns; Visible is read as soon as Close
                            // returns, and the assertion below expects true in this pass, so the
                            // form is still shown while the save answered with Yes is running.
                            form.BeginInvoke((Action)(() =>
                            {
                                form.Close();
                                openWhileSaving = form.Visible;
                            }));
                        }
                    }
                };
                user.Start();
                Click(m_list, "btQuick");
                // Click returns only after the modal form has closed.
                user.Dispose();

                // Сервер сохраняет платёжное поручение и исполняет его, форма закрывается
                try
                {
                    DataTable saved = ((DataSet)((ServerQueryResult)CommonUtils.GetDataSet(SmartClientSettings.ConnectionString,
                        "select SUMMA, STATE from doc_hdr where object = dbo.obj_id('DOCUMENTS_0401002') and NOTE1 = 'Быстрый платёж'")).Data).Tables[0];
                    // Exactly one row, with sum 500 in the executed state, so each pass saved one
                    // payment.
                    Assert.Equal(new object[] { 500m, "Исполнен" }, Assert.Single(saved.Rows.Cast<DataRow>()).ItemArray);
                    Assert.False(quick.Visible);
                    // In the save-button pass the queued delegate never runs, so the flag stays
                    // false.
                    Assert.Equal(byClose, openWhileSaving);
                    m_dialogs.Clear();
                }
                finally
                {
                    // Runs even when an assertion fails, so the second pass's Assert.Single does
                    // not see the first payment.
                    CommonUtils.GetDataSet(SmartClientSettings.ConnectionString, "delete from doc_hdr where NOTE1 = 'Быстрый платёж'");
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Закрывает окно сообщения, запоминая его заголовок и текст (у окна сообщения Mono - в закрытом поле)
        /// </summary>
        private void Dismiss(Form dialog)
        {
            // Every private string instance field of the dialog's type is joined after the title,
            // so the entry includes the message text that the Contains check relies on.
            m_dialogs.Add(dialog.Text + ": " + string.Join(" ", dialog.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(dialog))));
            dialog.Close();
        }

        /// <summary>
        /// Ждёт условие, обрабатывая сообщения окон
        /// </summary>
        private void WaitFor(Func<bool> condition, string what)
        {
            // The condition is tested before each pass and is given 60 seconds, with a 20 ms sleep
            // between passes.
            for (DateTime until = DateTime.Now.AddSeconds(60); !condition(); Thread.Sleep(20))
            {
                // Fails at once with the recorded windows instead of waiting out the timeout.
                Assert.True(m_dialogs.Count == 0, what + ": " + string.Join("; ", m_dialogs));
                Assert.True(DateTime.Now < until, "Не дождались: " + what);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Окно документа, открытое действием, с построенной панелью и заполненное
        /// </summary>
        private FormEdit OpenEdit(Action open)
        {
            // Taken before the action, so windows already open, such as the document behind a line
            // form, are not returned.
            FormEdit[] opened = Application.OpenForms.OfType<FormEdit>().ToArray();
            open();
            FormEdit edit = null;
            // The window counts as ready only once its toolbar has btClose.
            WaitFor(() => (edit = Application.OpenForms.OfType<FormEdit>().Except(opened).FirstOrDefault()) != null && FindTool(edit, "btClose") != null, "окно документа");
            return edit;
        }

        private void ActivateRow(string link)
        {
            // First throws if no row carries the link.
            m_list.DocList.Grid.ActiveRow = m_list.DocList.Grid.Rows.First(r => Convert.ToString(r.Cells["link"].Value) == link);
        }

        /// <summary>
        /// Нажатие кнопки панели инструментов формы
        /// </summary>
        private void Click(Form form, string key)
        {
            // A missing tool makes FindTool's result null and the call fails with an exception.
            FindTool(form, key).PerformClick();
            // Lets the work posted by the click run before the caller asserts.
            Application.DoEvents();
        }

        /// <summary>
        /// Нажатие клавиши в форме (форма видит клавиши раньше контролов) или в контроле
        /// </summary>
        private static void Press(Control control, char key)
        {
            // Calls the protected OnKeyPress by reflection, so the control's override and its
            // KeyPress handlers run as for a typed character, without focus or a real key message.
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyPressEventArgs(key) });
            Application.DoEvents();
        }

        #endregion
    }
}
