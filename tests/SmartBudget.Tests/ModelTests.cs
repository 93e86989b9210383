/*
 * Exercises the document model against the running web service. A payment-order schema is prepared
 * through ObjectManager, and documents are then built or loaded, saved to the local cache or to
 * the server, copied, reloaded, deleted and shown in FormEdit. The constructor forces online mode
 * and sets the password, and Dispose restores the Lan flag read when the instance was created.
 * Documents each test creates on the server are deleted before the test ends, so the shared server
 * data stays as other tests expect.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Модель документа: схема и значения с веб-службы (заместители), сохранение на сервер
    /// скриптом временных таблиц и локальное сохранение в кэш.
    /// </summary>
    [Collection("Servers")]
    public class ModelTests : IDisposable
    {
        private const string PaymentOrder = "DOCUMENTS_0401002";

        private readonly ClientSettingsScope m_settings;
        private readonly bool m_lan = SmartClientSettings.Lan;

        public ModelTests(ServerFixture servers)
        {
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            ObjectManager.IsOnline = true;
        }

        public void Dispose()
        {
            SmartClientSettings.Lan = m_lan;
            m_settings.Dispose();
        }

        private static DocumentSchema LoadSchema()
        {
            // GetManagedObject is asserted non-null, so a failed schema load stops the test here
            // rather than in later steps.
            DocumentSchema schema = DocumentSchema.PrepareSchema(PaymentOrder);
            Assert.NotNull(ObjectManager.PrepareManager(schema).GetManagedObject());
            return schema;
        }

        /// <summary>
        /// Документ с сервера, как его открывает форма: асинхронная загрузка и событие Loaded
        /// </summary>
        private static Document LoadDocument(DocumentSchema schema, string link)
        {
            Document document = new Document(schema, link, null);
            OperationResult loaded = OperationResult.None;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // The handler is attached before LoadFromServerAsync, so a fast load cannot raise
                // Loaded before anyone listens. It stores the result and releases the wait.
                document.Loaded += delegate(object sender, OperationResult result) { loaded = result; done.Set(); };
                document.LoadFromServerAsync();
                // Waits at most 60 seconds, so a load that never finishes fails the test instead
                // of hanging it.
                Assert.True(done.WaitOne(60000));
            }
            Assert.Equal(OperationResult.Success, loaded);
            return document;
        }

        /// <summary>
        /// Новый документ с заголовком и строкой (строка - с отрицательным ключом)
        /// </summary>
        private static Document NewDocument(DocumentSchema schema, string note, decimal summa)
        {
            Document document = new Document(schema, "0", null);
            Assert.True(document.IsNewDocument);
            document.SetValueToHdrTable("SUMMA", summa);
            document.SetValueToHdrTable("NOTE1", note);
            // Relation handlers are set before a line is added; the assertion below expects the
            // new bk row to get row_id -1 on Add.
            document.Data.SetRelationHandlers();
            DataTable lines = document.Data.Values.Tables["bk"];
            DataRow line = lines.NewRow();
            line["SUMMA"] = summa;
            lines.Rows.Add(line);
            // The first added line gets key -1, because new lines carry negative keys.
            Assert.Equal(-1, line["row_id"]);
            return document;
        }

        [Fact]
        public void NewDocumentIsSavedLocallyAndLoadedFromCache()
        {
            DocumentSchema schema = LoadSchema();
            Document document = NewDocument(schema, "Новый документ", 700m);

            // The saved document is read back through a fresh Document on the same link, so the
            // values checked can only come from the cache.
            Assert.True(document.SaveToLocal(false));
            Assert.True(document.IsCached);
            Document cached = new Document(schema, document.Link, null);
            cached.LoadFromCache();

            Assert.Equal("Новый документ", cached.Data.GetValueAsObject("NOTE1", "hdr"));
            Assert.Equal(700m, cached.Data.Values.Tables["bk"].Rows[0]["SUMMA"]);
            // The cache must keep the relation type of the bk table as well as its rows.
            Assert.Equal(TableType.BudgetClassification, cached.Data.Relations["bk"].TableType);
        }

        [Fact]
        public void DocumentIsSavedToServerChangedAndDeleted()
        {
            DocumentSchema schema = LoadSchema();
            SaveDocumentResult created = NewDocument(schema, "Оплата услуг связи", 300m).SaveToServer();
            // ErrorText also serves as the assertion message, so a failed save shows the server's
            // text.
            Assert.True(created.ErrorText == null, created.ErrorText);
            // Header and line both hold 300, and the control result state is expected to be 0.
            Assert.Equal(0, created.ControlDocumentResult.State);

            Document document = LoadDocument(schema, created.Link);
            Assert.Equal("Оплата услуг связи", document.Data.GetValueAsObject("NOTE1", "hdr"));
            // Header total becomes 1000 while the lines become 400 plus a new 600, so the totals
            // still agree. The note contains single quotes, which must survive the save.
            document.SetValueToHdrTable("SUMMA", 1000m);
            document.SetValueToHdrTable("NOTE1", "Оплата услуг связи ('уточнено')");
            DataTable lines = document.Data.Values.Tables["bk"];
            lines.Rows[0]["SUMMA"] = 400m;
            DataRow added = lines.NewRow();
            added["SUMMA"] = 600m;
            lines.Rows.Add(added);
            SaveDocumentResult changed = document.SaveToServer();
            Assert.True(changed.ErrorText == null, changed.ErrorText);
            Assert.Equal(created.Link, changed.Link);

            // открытый документ остался в кэше; заново - с сервера
            document.DeleteFromCache();
            Document reloaded = LoadDocument(schema, created.Link);
            Assert.Equal("Оплата услуг связи ('уточнено')", reloaded.Data.GetValueAsObject("NOTE1", "hdr"));
            // Lines are sorted by SUMMA descending because their order after reload is otherwise
            // not fixed. The result 600, 400 shows that both the edited row and the added row
            // reached the server.
            Assert.Equal(new[] { 600m, 400m }, Array.ConvertAll(reloaded.Data.Values.Tables["bk"].Select("", "SUMMA desc"), r => (decimal)r["SUMMA"]));

            // Deleting leaves the shared server data as the other tests found it.
            Assert.True(reloaded.DeleteFromServer().Success);
        }

        [Fact]
        public void CopyOfServerDocumentIsSavedAsNewDocument()
        {
            DocumentSchema schema = LoadSchema();
            SaveDocumentResult created = NewDocument(schema, "Оплата аренды", 900m).SaveToServer();
            Assert.Equal(0, created.ControlDocumentResult.State);

            Document copy = new Document(schema, created.Link, null);
            OperationResult copied = OperationResult.None;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // Copied is subscribed before CopyAsync for the same reason Loaded is subscribed
                // first in LoadDocument.
                copy.Copied += delegate(object sender, OperationResult result) { copied = result; done.Set(); };
                copy.CopyAsync(false);
                Assert.True(done.WaitOne(60000));
            }
            Assert.Equal(OperationResult.Success, copied);
            Assert.True(copy.IsNewDocument);

            SaveDocumentResult saved = copy.SaveToServer();
            Assert.True(saved.ErrorText == null, saved.ErrorText);
            Assert.NotEqual(created.Link, saved.Link);
            Document reloaded = LoadDocument(schema, saved.Link);
            Assert.Equal("Оплата аренды", reloaded.Data.GetValueAsObject("NOTE1", "hdr"));
            Assert.Equal(900m, reloaded.Data.Values.Tables["bk"].Rows[0]["SUMMA"]);
            // The original still has exactly one line, so saving the copy added nothing to it.
            Assert.Single(LoadDocument(schema, created.Link).Data.Values.Tables["bk"].Rows);

            Assert.True(reloaded.DeleteFromServer().Success);
            // The original is deleted through a fresh Document that is never loaded; only its link
            // is used.
            Assert.True(new Document(schema, created.Link, null).DeleteFromServer().Success);
        }

        private static bool Shown(Document document)
        {
            // The form has filled its controls once the NOTE1 control exists and has text. Each
            // part is checked in turn, so a missing control reads as not shown yet instead of
            // throwing.
            return document.Controls != null && document.Controls.GetControl("hdr", "NOTE1") != null
                   && document.Controls.GetControl("hdr", "NOTE1").Text.Length > 0;
        }

        [Fact]
        public void FormShowsDocumentValuesAndLocalSaveTakesEditedField()
        {
            // Lan mode is switched on for this test only; Dispose restores it.
            SmartClientSettings.Lan = true;
            Document document = new Document(LoadSchema(), "2", null);
            using (FormEdit form = new FormEdit(document))
            {
                form.Show();
                // Pumps the Windows Forms message loop every 50 ms for up to 60 seconds until
                // Shown is true. After the timeout the asserts below still run, and they fail.
                for (DateTime until = DateTime.Now.AddSeconds(60); DateTime.Now < until && !Shown(document); Thread.Sleep(50))
                {
                    Application.DoEvents();
                }
                // The control shows the total as the text 8420.50, while the model holds the
                // decimal 8420.5.
                Assert.Equal("8420.50", document.Controls.GetControl("hdr", "SUMMA").Text);
                Assert.Equal("2", document.Controls.GetControl("hdr", "CORR_NAME").Value.ToString());

                document.Controls.GetControl("hdr", "NOTE1").Text = "Изменено в форме";
                // The form's SaveToLocal must copy the edited control text into the document data,
                // as the asserts after closing the form show.
                Assert.True(form.SaveToLocal());
                form.Close();
            }
            Assert.Equal("Изменено в форме", document.Data.GetValueAsObject("NOTE1", "hdr"));
            Assert.Equal(8420.5m, document.Data.GetValueAsObject("SUMMA", "hdr"));
        }
    }
}
