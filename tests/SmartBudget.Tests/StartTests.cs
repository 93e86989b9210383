/*
 * Starts the client in the same ways a user does and checks what each step changes on screen and
 * on the server. The tests cover the login form, the main window's navigator tree, its caption and
 * status bar, the window-layout menu commands, and the settings dialog. Private handlers such as
 * OkClick, TreeDoubleClick and ToolClick are reached by reflection through ClickOk,
 * DoubleClickNode and ClickTool. When a handler opens a modal form, a timer started beforehand
 * reads that form and closes it so the call can return. Tests that change server data put it back
 * in a finally block or before asserting, so that other tests in the "Servers" collection see the
 * original data.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Win.UltraWinTree;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Client;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Старт клиента: вход, главное окно с навигатором и строкой состояния, главное меню
    /// </summary>
    [Collection("Servers")]
    public class StartTests : IDisposable
    {
        private readonly ClientSettingsScope m_settings;

        public StartTests(ServerFixture servers)
        {
            m_settings = new ClientSettingsScope(servers);
        }

        public void Dispose()
        {
            // The login test turns IsOnline off, so it is set back to true here for the tests that
            // run after it.
            ObjectManager.IsOnline = true;
            m_settings.Dispose();
        }

        [Fact]
        public void LoginOkWorksOnlineWithRightPasswordAndAsksAgainForWrongOne()
        {
            using (FormLogin login = new FormLogin())
            {
                TextBox password = UiSteps.Field<TextBox>(login, "m_password");
                password.Text = "wrong";
                UiSteps.Field<TextBox>(login, "m_userName").Text = "budget";
                ClickOk(login);
                // After a wrong password the dialog stays open (DialogResult None), the password
                // box is cleared, and an error is shown.
                Assert.Equal(DialogResult.None, login.DialogResult);
                Assert.Equal(string.Empty, password.Text);
                Assert.Contains("Неверное имя пользователя или пароль", UiSteps.Field<Label>(login, "m_message").Text);

                // With IsOnline set to false, a successful login must bring the client back online
                // and store a connection string for the user.
                ObjectManager.IsOnline = false;
                password.Text = "budget";
                ClickOk(login);
                Assert.Equal(DialogResult.OK, login.DialogResult);
                Assert.True(ObjectManager.IsOnline);
                Assert.True(SmartClientSettings.HasConnectionString("budget", "budget", SmartClientSettings.SqlServer, "SmartBudget"));
            }
        }

        [Fact]
        public void MainWindowShowsNavigatorTreeFromServerAndRefreshesIt()
        {
            SmartClientSettings.Password = "budget";
            KSSmartService service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString).Service;
            using (FormMain main = new FormMain())
            {
                main.Show();

                FormNavigator navigator = main.Controls.OfType<FormNavigator>().Single();
                TreeView tree = UiSteps.Field<UltraTree>(navigator, "m_tree");
                Assert.Equal(new[] { "Документы", "Справочники", "Отчёты" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // Opening "Платёжные поручения" under the first root node must create a single MDI
                // child, a document list with the object code and link shown below.
                DoubleClickNode(navigator, tree, tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Платёжные поручения"));
                FormDocumentList list = Assert.IsType<FormDocumentList>(Assert.Single(main.MdiChildren));
                Assert.Equal("DOCUMENTS_0401002", UiSteps.Field<string>(list, "m_objectCode"));
                Assert.Equal("101", UiSteps.Field<string>(list, "m_link"));

                string reportTitle = null;
                Timer closer = new Timer { Interval = 100 };
                closer.Tick += delegate
                {
                    Form report = Application.OpenForms["FormNewReport"];
                    if (report != null && report.Visible)
                    {
                        reportTitle = report.Text;
                        report.Close();
                    }
                };
                closer.Start();
                DoubleClickNode(navigator, tree, tree.Nodes[2].Nodes[0]);
                closer.Stop();
                Assert.Equal("Платёжные поручения", reportTitle);

                // Adds a navigator root row on the server; a refresh must then show it as a fourth
                // node, and the finally block deletes it whatever the outcome.
                Assert.True(service.ExecutePackedDataSet(SmartClientSettings.ConnectionString,
                    "insert into navigator (LINK, NAME, IMAGE_ID, SORT) values (130, 'Администрирование', 1, 30)").Success);
                try
                {
                    // кнопка "Обновить" навигатора: плагин с параметром FORM = навигатор
                    Utils.ExecutePlugin("SmartBudget.GetServerDocumentsList()",
                        (ArgumentResolverHandler)Delegate.CreateDelegate(typeof(ArgumentResolverHandler), navigator, "ResolveArgument"), "refresh");
                    Assert.Equal(new[] { "Документы", "Справочники", "Отчёты", "Администрирование" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                }
                finally
                {
                    service.ExecutePackedDataSet(SmartClientSettings.ConnectionString, "delete from navigator where LINK = 130");
                }
            }
        }

        [Fact]
        public void SessionStartPutsComplexTitleInCaptionAndWorkingPeriodInStatusBar()
        {
            SmartClientSettings.Password = "budget";
            // кэш данных комплекса без заголовка: данные комплекса берутся с сервиса
            DataSet cached = new DataSet();
            // A cache containing only VERSION and no title, so the caption must come from the
            // service while the status bar shows the cached version.
            cached.Tables.Add("props").Columns.AddRange(new[] { new DataColumn("PROP_CODE"), new DataColumn("VALUE") });
            cached.Tables[0].Rows.Add("VERSION", "2.4.1");
            ObjectSerializer.Serialize(Mapper.FilePath("complexdata.xml"), cached);
            using (FormMain main = new FormMain())
            {
                main.Show();

                UltraStatusBar statusBar = UiSteps.Field<UltraStatusBar>(main, "m_statusBar");
                // The pattern requires text without spaces, then two spaces, then a bracketed
                // range of two non-space parts joined by a hyphen.
                Assert.Matches(@"^\S+  \[\S+-\S+\]$", statusBar.Panels["period"].Text);
                Assert.Equal("Версия БКС 2.4.1", statusBar.Panels["status"].Text);
                Assert.Equal("Смарт-Бюджет: учреждения муниципального образования - budget", main.Text);
                Assert.True(ComplexData.Loaded);
            }
            // данные комплекса с сервиса разбираются сразу
            DataSet fromService = (DataSet)new ComplexData().GetFromWebService(ServiceWrapper.GetService(SmartClientSettings.ConnectionString).Service);
            // Assert.Same requires that parsing the service result sets SettingsTable to that
            // exact table instance, not to a copy.
            Assert.Same(fromService.Tables[0], ComplexData.SettingsTable);
        }

        [Fact]
        public void ViewMenuSwitchesTabbedAndNormalWindowsAboutAndAccountStateOpen()
        {
            SmartClientSettings.Password = "budget";
            using (FormMain main = new FormMain())
            {
                main.Show();
                TabControl tabs = main.Controls.OfType<TabControl>().Single();
                ClickTool(main, "mds_tabbed");
                Assert.True(tabs.Visible);
                // команда для формы, которая не открыта: сообщение, вид окон не меняется
                UiSteps.Run(() => Utils.ExecutePlugin("SmartBudget.FormMenuCommand()", (arg, key, args) => arg == "FORM" ? (object)"FormReport" : arg == "KEY" ? "mds_default" : null, ""),
                    UiSteps.Message(DialogResult.OK));
                Assert.Equal(new[] { "Формы FormReport не существует!" }, UiSteps.Messages);
                Assert.True(tabs.Visible);

                // вкладки списков, открытых из навигатора, под заголовками списков; вкладка закрытого списка убирается
                FormNavigator navigator = main.Controls.OfType<FormNavigator>().Single();
                TreeView tree = UiSteps.Field<UltraTree>(navigator, "m_tree");
                foreach (TreeNode node in tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Where(n => n.Text == "Платёжные поручения" || n.Text == "Банки").ToArray())
                    DoubleClickNode(navigator, tree, node);
                Form[] lists = main.MdiChildren;
                Stopwatch watch = Stopwatch.StartNew();
                // список грузится в фоне: заголовок, затем панель инструментов, затем документы в гриде
                while (lists.Cast<FormDocumentList>().Any(l => l.DocList == null || l.DocList.Grid.DataSource == null) && watch.Elapsed < TimeSpan.FromSeconds(60))
                    Application.DoEvents();
                // The tab reads "Платёжное поручение" rather than the node's text, so tab titles
                // come from the list's own caption.
                Assert.Equal(new[] { "Платёжное поручение", "Банки" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                // открытый последним список впереди, его вкладка выбрана, его инструменты в панели главного окна
                Control top = main.Controls.OfType<UltraToolbarsDockArea>().Single();
                // Checks whether a tool key has been merged into the main window's top toolbar
                // dock area.
                Func<string, bool> merged = key => ToolStrips.FindTool(top, key) != null;
                Assert.True(main.ActiveMdiChild == lists[1] && lists[1].WindowState == FormWindowState.Maximized);
                Assert.Equal("Банки", tabs.SelectedTab.Text);
                Assert.True(merged("btNew") && !merged("btQuick"));
                lists[1].Close();
                Assert.Equal(new[] { "Платёжное поручение" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.True(main.ActiveMdiChild == lists[0] && merged("btQuick"));

                ClickTool(main, "mds_default");
                Assert.False(tabs.Visible);
                Assert.Equal(FormWindowState.Normal, lists[0].WindowState);
                ClickTool(main, "mds_tabbed");
                lists[0].Close();
                Assert.Empty(tabs.TabPages);

                bool infoShown = false;
                // The about form is modal, so the timer checks its version label and closes it so
                // that ClickTool can return.
                Timer closer = new Timer { Interval = 100 };
                closer.Tick += delegate
                {
                    Form info = Application.OpenForms["FormInfo"];
                    if (info != null)
                    {
                        infoShown = info.Controls.OfType<Label>().Any(l => l.Text.Contains("Версия БКС: 2.4.1"));
                        info.Close();
                    }
                };
                closer.Start();
                ClickTool(main, "info");
                closer.Stop();
                Assert.True(infoShown);

                ClickTool(main, "acc_state");
                // The account state form is read straight after the click, so it must be open
                // without a modal loop, with a row holding this code and status.
                DataGridView state = Application.OpenForms["FormState"].Controls.OfType<DataGridView>().Single();
                Assert.Contains(state.Rows.Cast<DataGridViewRow>(), r => "03123001002".Equals(r.Cells[0].Value) && "Отказан".Equals(r.Cells[1].Value));
            }
        }

        [Fact]
        public void SettingsSaveWorkingPeriodOnServer()
        {
            SmartClientSettings.Password = "budget";
            KSSmartService service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString).Service;
            // The period comes from the service as compressed bytes of Unicode text; it is kept so
            // the original value can be restored afterwards.
            string period = Encoding.Unicode.GetString(Zipper.Decompress((byte[])service.GetDates(SmartClientSettings.ConnectionString).Data));
            string[] kinds = null;
            using (FormMain main = new FormMain())
            {
                main.Show();
                Timer timer = new Timer { Interval = 100 };
                // Waits for the modal settings form, stops itself so it acts only once, reads the
                // period kinds, turns off the daily date change, sets a fixed current date and
                // confirms with OkClick.
                timer.Tick += delegate
                {
                    Form settings = Application.OpenForms["FormSettings"];
                    if (settings == null)
                    {
                        return;
                    }
                    timer.Stop();
                    kinds = UiSteps.Field<ComboBox>(settings, "m_showFor").Items.Cast<string>().ToArray();
                    UiSteps.Field<CheckBox>(settings, "m_changeDateEveryDay").Checked = false;
                    UiSteps.Field<DateTimePicker>(settings, "m_current").Value = new DateTime(2026, 11, 20);
                    settings.GetType().GetMethod("OkClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(settings, new object[] { null, EventArgs.Empty });
                };
                timer.Start();
                ClickTool(main, "settings");
            }

            string saved = Encoding.Unicode.GetString(Zipper.Decompress((byte[])service.GetDates(SmartClientSettings.ConnectionString).Data));
            // The original period is restored before any assertion, so a failing check does not
            // leave the changed date on the server.
            service.SetDateTime(SmartClientSettings.ConnectionString, period);
            Assert.StartsWith("current_20261120$", saved);
            // "$cded_0$" is the cleared daily-change check box as it is saved in the stored
            // string.
            Assert.Contains("$cded_0$", saved);
            // виды периода показываются так, как они записаны
            Assert.Equal(period.TrimEnd('\0').Substring(period.IndexOf('#') + 1).Split('#'), kinds);
        }

        private static void ClickOk(FormLogin login)
        {
            typeof(FormLogin).GetMethod("OkClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(login, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Двойной щелчок по узлу навигатора через обработчик навигатора
        /// </summary>
        private static void DoubleClickNode(FormNavigator navigator, TreeView tree, TreeNode node)
        {
            // The handler receives only the tree and empty event args, so the node must be
            // selected before it is called.
            tree.SelectedNode = node;
            typeof(FormNavigator).GetMethod("TreeDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(navigator, new object[] { tree, EventArgs.Empty });
        }

        /// <summary>
        /// Нажатие пункта главного меню через обработчик окна
        /// </summary>
        private static void ClickTool(FormMain main, string key)
        {
            // Looks up the tool by its key in the window's toolbars manager; the handler gets a
            // null sender and reads the tool only from the event args.
            ToolBase tool = UiSteps.Field<UltraToolbarsManager>(main, "m_utm").Tools[key];
            typeof(FormMain).GetMethod("ToolClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { null, new ToolClickEventArgs(tool) });
        }
    }
}
