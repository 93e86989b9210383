using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Plugins;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Печать документа через отчет: PrintDocument находит отчет типа документа и открывает форму
    /// его параметров (ReportClass), кнопка формы (плагин PrintReport) строит книгу Excel
    /// </summary>
    [Collection("Servers")]
    public class ReportsTests : IDisposable
    {
        private readonly ClientSettingsScope m_settings;

        public ReportsTests(ServerFixture servers)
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
        /// Платежное поручение печатается отчетом "Платёжные поручения" по активному варианту
        /// пользователя "Исполненные за декабрь": в книге одна строка - исполненное поручение № 2
        /// </summary>
        [Fact]
        public void PrintedDocumentReportBuildsWorkbookFromActiveVariant()
        {
            string result = null;
            bool hasButton = false;
            FormNewReport form = null;
            DateTime deadline = DateTime.Now.AddSeconds(90);
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += delegate
            {
                if (form == null)
                {
                    form = Application.OpenForms.OfType<FormNewReport>().FirstOrDefault();
                    if (form == null)
                        return;
                    // Кнопка панели отчета вызывает плагин PrintReport с параметром FORM = форма
                    // (загрузчик плагинов ищет SmartBudget.exe в папке запуска - здесь это папка
                    // программы тестов, поэтому плагин вызывается напрямую)
                    hasButton = form.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<ToolStrip>())
                                    .SelectMany(s => s.Items.Cast<ToolStripItem>()).Any(i => i.Text == "Сформировать");
                    new PrintReport().Execute(form);
                    return;
                }
                result = Directory.GetFiles(ExportDBF.pathDbf, "report_pp_*.xls").FirstOrDefault();
                bool finished = result != null && !Application.OpenForms.OfType<FormMessage>().Any();
                if (finished || DateTime.Now > deadline)
                {
                    timer.Stop();
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                        open.Close();
                }
            };
            timer.Start();
            new PrintDocument().Execute("DOCUMENTS_0401002", "2", new UltraGrid(), null, "");

            Assert.True(hasButton);
            Assert.NotNull(result);
            ISheet sheet;
            using (FileStream stream = File.OpenRead(result))
                sheet = new HSSFWorkbook(stream).GetSheetAt(0);
            string[] texts = Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).Where(r => r != null)
                                       .SelectMany(r => r.Cells).Select(c => c.ToString()).ToArray();
            Assert.DoesNotContain(texts, t => t.Contains("[data."));
            Assert.Contains("03.12.2026", texts);
            Assert.Contains(texts, t => t.Contains("Энергосбыт"));
            Assert.DoesNotContain(texts, t => t.Contains("Стройсервис"));
        }
    }
}
