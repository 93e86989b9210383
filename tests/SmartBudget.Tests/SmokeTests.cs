/*
 * Drives the notes form for selected payment orders the way a user would, and checks in the
 * database that the edited note was saved. The test opens a document list and waits for its rows,
 * then ticks the check column on two documents. It starts the notes form through the list's
 * private plugin call, which blocks in the form's modal loop. A WinForms timer acts for the user
 * inside that loop: it picks the document, types the note, saves and closes the form. Afterwards
 * the note is read back directly from SQL Server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;
using static SmartBudget.Tests.ToolStrips;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Форма примечаний выбранных платёжных поручений (EditInitialForm), как её проходит пользователь:
    /// выбрать документ в её таблице, исправить примечание, сохранить - примечание доходит до сервера.
    /// </summary>
    [Collection("Servers")]
    public class SmokeTests : IDisposable
    {
        private readonly ServerFixture m_servers;
        private readonly ClientSettingsScope m_settings;
        /// <summary>
        /// Read when the instance is created, before the constructor sets Lan to true, so Dispose
        /// can put back the value this test found.
        /// </summary>
        private readonly bool m_lan = SmartClientSettings.Lan;

        public SmokeTests(ServerFixture servers)
        {
            m_servers = servers;
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            SmartClientSettings.Lan = true;
            ObjectManager.IsOnline = true;
        }

        public void Dispose()
        {
            // Copied to an array first because disposing a form removes it from
            // Application.OpenForms while the loop is still walking it.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
            SmartClientSettings.Lan = m_lan;
            m_settings.Dispose();
        }

        [Fact]
        public void NotesFormSavesTheNoteOfTheChosenDocumentToTheServer()
        {
            const string note = "Оплата канцелярских товаров по счёту № 7";
            FormDocumentList list = new FormDocumentList("DOCUMENTS_0401002", "101");
            list.Show();
            // Pumps messages every 20 ms for up to 60 seconds, because the list builds DocList and
            // fills its grid in the background.
            for (DateTime until = DateTime.Now.AddSeconds(60); list.DocList == null || !list.DocList.Grid.Rows.Any(); Thread.Sleep(20))
            {
                Assert.True(DateTime.Now < until, "список документов");
                Application.DoEvents();
            }
            foreach (UltraGridRow row in list.DocList.Grid.Rows)
                row.Cells[GridUtilities.CheckColumn].Value = new[] { "1", "3" }.Contains(row.Cells["link"].Value.ToString());

            // Форма модальна: пользователь действует в её цикле сообщений
            List<string> seen = new List<string>();
            bool saved = false, editable = false;
            int ticks = 0;
            // The plugin call shows the notes form modally and does not return until it closes, so
            // only a timer on the UI thread can act during that time.
            System.Windows.Forms.Timer user = new System.Windows.Forms.Timer { Interval = 200 };
            user.Tick += delegate
            {
                // Any other modal window, except message boxes and the notes form itself, is
                // recorded and closed so that it cannot block the loop; Assert.Empty(seen) then
                // fails if one appeared.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !(f is FormMessage) && !(f is FormEdit)).ToArray())
                {
                    seen.Add(dialog.Text);
                    dialog.Close();
                }
                FormEdit form = Application.OpenForms.OfType<FormEdit>().FirstOrDefault();
                // Each lookup is null while the one before it is null, so the tick does nothing
                // until the form, its save button, its header grid and the row with link 3 all
                // exist.
                ToolStripItem save = form == null ? null : FindTool(form, "btSave");
                UltraGrid grid = save == null ? null : (UltraGrid)form.Document.Controls["grid_hdr"].ThisControl;
                UltraGridRow chosen = grid == null ? null : grid.Rows.FirstOrDefault(r => Convert.ToString(r.Cells["link"].Value) == "3");
                // 300 ticks at 200 ms is about 60 seconds; after that the form is closed anyway,
                // so the test fails on its assertions and does not hang.
                if (++ticks > 300 && form != null)
                    form.Close();
                else if (!saved && chosen != null)
                {
                    // Документы формы загружаются в фоне: пользователь выбирает строку, когда она появилась
                    grid.ActiveRow = chosen;
                    Control noteBox = form.Document.Controls["note1"].ThisControl;
                    // Read before the text is set, so that a disabled note box still fails the
                    // test even if the save goes through.
                    editable = noteBox.Enabled;
                    noteBox.Text = note;
                    save.PerformClick();
                    saved = true;
                    form.Close();
                }
            };
            user.Start();
            typeof(FormDocumentList).GetMethod("ExecutePlugin", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(list, new object[] { "SmartBudget.EditInitialForm()", "" });
            user.Dispose();

            // saved stays false if the button, the grid or the row never appeared within the time
            // limit.
            Assert.True(saved, "нет кнопки сохранения");
            Assert.True(editable, "поле примечания недоступно");
            Assert.Empty(seen);
            DataTable server = new DataTable();
            // Reads the server row directly through the fixture's SQL port, so the assertion does
            // not depend on what the client cached.
            new SqlDataAdapter("select link, NOTE1 from doc_hdr where link = 3",
                "Data Source=127.0.0.1," + m_servers.SqlPort + ";Initial Catalog=SmartBudget;User ID=budget;Password=budget").Fill(server);
            Assert.Equal(note, server.Rows[0]["NOTE1"]);
        }

    }
}
