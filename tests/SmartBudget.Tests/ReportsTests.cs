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

        /// <summary>Поле отбора "Лицевые счета" формы отчета (линки через запятую, рядом кнопка "...")</summary>
        private static TextBox Accounts(Form form)
        {
            Label label = UiSteps.Find<Label>(form, l => l.Text == "Лицевые счета");
            return label.Parent.Controls[label.Parent.Controls.GetChildIndex(label) + 1].Controls.OfType<TextBox>().Single();
        }

        /// <summary>Кнопка "..." поля отбора: выбор записей справочника</summary>
        private static void Pick(TextBox field)
        {
            field.Parent.Controls.OfType<Button>().Single().PerformClick();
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
        /// поручения" по активному варианту пользователя "Исполненные за декабрь": в отборе "Лицевые
        /// счета" две записи, отмеченные щелчком в справочнике, дают линки "1,2", при повторном выборе
        /// они отмечены; кнопка "Сформировать" формы отчета строит книгу с одной строкой -
        /// исполненным поручением № 2
        /// </summary>
        [Fact]
        public void PrintedDocumentReportBuildsWorkbookFromActiveVariant()
        {
            string result = null, picked = null, kept = null;
            string[] ticked = null;
            bool hasButton = false;
            using (FormDocumentList list = new FormDocumentList("DOCUMENTS_0401002", "101"))
            {
                list.Show();
                PumpUntil(() => list.DocList != null && list.DocList.Grid.DataSource != null);
                list.DocList.Grid.ActiveRow = list.DocList.Grid.Rows.First(r => Convert.ToString(r.Cells["link"].Value) == "2");
                // в автономной работе настроек отчета нет в кэше: сообщение вместо формы отчета
                ObjectManager.IsOnline = false;
                UiSteps.Run(() => ClickTool(list, "Печать"), UiSteps.Message(DialogResult.OK));
                ObjectManager.IsOnline = true;
                Assert.Equal(new[] { "Печать возможна только при установленной связи с сервером!" }, UiSteps.Messages);
                UiSteps.Run(() => ClickTool(list, "Печать"),
                    UiSteps.On<FormNewReport>(form => Pick(Accounts(form))),
                    UiSteps.On<FormDictionaryContent>(dictionary =>
                    {
                        UltraGrid grid = UiSteps.Find<UltraGrid>(dictionary, g => true);
                        // справочник - два лицевых счета пользователя
                        foreach (UltraGridRow row in grid.Rows.ToArray())
                            GridMouse.Click(grid, row.Cells["CHECKED"]);
                        UiSteps.Find<Button>(dictionary, b => b.Name == "ubOK").PerformClick();
                    }),
                    UiSteps.On<FormNewReport>(form =>
                    {
                        TextBox accounts = Accounts(form);
                        picked = accounts.Text;
                        Pick(accounts);
                    }),
                    UiSteps.On<FormDictionaryContent>(dictionary =>
                    {
                        ticked = UiSteps.Find<UltraGrid>(dictionary, g => true).Rows.Where(r => Convert.ToString(r.Cells["CHECKED"].Value) == "1")
                                                           .Select(r => r.Cells["ACCOUNT"].Text).ToArray();
                        UiSteps.Find<Button>(dictionary, b => b.Name == "ubOK").PerformClick();
                    }),
                    UiSteps.On<FormNewReport>(form =>
                    {
                        kept = Accounts(form).Text;
                        // кнопка панели отчета вызывает плагин PrintReport с параметром FORM = форма
                        ToolStripItem build = Tools(form).FirstOrDefault(i => i.Text == "Сформировать");
                        hasButton = build != null;
                        if (hasButton)
                        {
                            build.PerformClick();
                            PumpUntil(() => (result = Directory.GetFiles(ExportDBF.pathDbf, "report_pp_*.xls").FirstOrDefault()) != null
                                            && !Application.OpenForms.OfType<FormMessage>().Any());
                        }
                        form.Close();
                    }));
            }

            Assert.Equal("1,2", picked);
            Assert.Equal(new[] { "1", "2" }, ticked);
            Assert.Equal("1,2", kept);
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
