using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Печать документа через отчет: PrintDocument находит отчет типа документа и открывает форму
    /// его параметров (ReportClass), кнопка формы (плагин PrintReport) строит книгу Excel;
    /// кнопка "Печать" списка справочника выводит отмеченные записи в книгу Excel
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

        private static void PumpUntil(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "Истекло время ожидания формы");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Нажатие кнопки панели инструментов формы, как пользователем
        /// </summary>
        private static void ClickTool(Control form, string title)
        {
            Tools(form).First(i => i.Text == title).PerformClick();
        }

        private static IEnumerable<ToolStripItem> Tools(Control form)
        {
            return form.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<ToolStrip>()).Concat(form.Controls.OfType<ToolStrip>())
                       .SelectMany(s => s.Items.Cast<ToolStripItem>());
        }

        private static string[] Texts(ISheet sheet, int row)
        {
            return sheet.GetRow(row).Cells.Select(c => c.StringCellValue).ToArray();
        }

        /// <summary>
        /// Список банков: две отмеченные записи по кнопке "Печать" (PrintDocument, ветвь справочника)
        /// выводятся в книгу Excel во временной папке: заголовок - имя справочника, затем шапка из
        /// видимых колонок списка и строки отмеченных записей; отметки снимаются
        /// </summary>
        [Fact]
        public void DictionaryListPrintWritesCheckedRowsToWorkbook()
        {
            string temp = Path.Combine(Path.GetTempPath(), "sbxls_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            // папка временных файлов Windows (%temp%), куда список пишет книгу
            string savedTemp = Environment.GetEnvironmentVariable("temp");
            Environment.SetEnvironmentVariable("temp", temp);
            try
            {
                using (FormDocumentList form = new FormDocumentList("DICTIONARY_BANK", "111"))
                {
                    form.Show();
                    PumpUntil(() => form.DocList != null && form.DocList.Grid.DataSource != null);
                    foreach (UltraGridRow row in form.DocList.Grid.Rows)
                        row.Cells[GridUtilities.CheckColumn].Value = row.Cells["CBANK"].Value.ToString() != "044030653";
                    ClickTool(form, "Печать");

                    ISheet sheet;
                    using (FileStream stream = File.OpenRead(Path.Combine(temp, "temp.xls")))
                        sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                    Assert.Equal("Банки", sheet.GetRow(0).GetCell(0).StringCellValue);
                    Assert.Equal(new[] { "БИК", "Наименование", "Краткое наименование", "Корр. счёт", "Город" }, Texts(sheet, 3));
                    Assert.Equal(new[] { "044525225", "ПАО Сбербанк", "Сбербанк", "30101810400000000225", "Москва" }, Texts(sheet, 4));
                    Assert.Equal("Банк ВТБ (ПАО)", sheet.GetRow(5).GetCell(1).StringCellValue);
                    Assert.Null(sheet.GetRow(6));
                    Assert.All(form.DocList.Grid.Rows, row => Assert.False((bool)row.Cells[GridUtilities.CheckColumn].Value));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("temp", savedTemp);
                Directory.Delete(temp, true);
            }
        }

        /// <summary>
        /// Платежное поручение, выбранное в списке, печатается кнопкой "Печать" отчетом "Платёжные
        /// поручения" по активному варианту пользователя "Исполненные за декабрь": кнопка
        /// "Сформировать" формы отчета строит книгу с одной строкой - исполненным поручением № 2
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
                    // кнопка панели отчета вызывает плагин PrintReport с параметром FORM = форма
                    ToolStripItem build = Tools(form).FirstOrDefault(i => i.Text == "Сформировать");
                    hasButton = build != null;
                    if (hasButton)
                        build.PerformClick();
                    return;
                }
                result = Directory.GetFiles(ExportDBF.pathDbf, "report_pp_*.xls").FirstOrDefault();
                bool finished = result != null && !Application.OpenForms.OfType<FormMessage>().Any();
                if (finished || DateTime.Now > deadline)
                {
                    timer.Stop();
                    foreach (Form open in Application.OpenForms.OfType<Form>().Where(f => f.Modal).ToArray())
                        open.Close();
                }
            };
            using (FormDocumentList list = new FormDocumentList("DOCUMENTS_0401002", "101"))
            {
                list.Show();
                PumpUntil(() => list.DocList != null && list.DocList.Grid.DataSource != null);
                list.DocList.Grid.ActiveRow = list.DocList.Grid.Rows.First(r => Convert.ToString(r.Cells["link"].Value) == "2");
                timer.Start();
                ClickTool(list, "Печать");
            }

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
