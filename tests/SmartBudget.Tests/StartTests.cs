using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Win.UltraWinTree;
using VALSANO.Web.SmartBudget.Client;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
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
            ObjectManager.IsOnline = true;
            m_settings.Dispose();
        }

        [Fact]
        public void LoginOkWorksOnlineWithRightPasswordAndAsksAgainForWrongOne()
        {
            using (FormLogin login = new FormLogin())
            {
                TextBox password = Field<TextBox>(login, "m_password");
                password.Text = "wrong";
                Field<TextBox>(login, "m_userName").Text = "budget";
                ClickOk(login);
                Assert.Equal(DialogResult.None, login.DialogResult);
                Assert.Equal(string.Empty, password.Text);
                Assert.Contains("Неверное имя пользователя или пароль", Field<Label>(login, "m_message").Text);

                ObjectManager.IsOnline = false;
                password.Text = "budget";
                ClickOk(login);
                Assert.Equal(DialogResult.OK, login.DialogResult);
                Assert.True(ObjectManager.IsOnline);
                Assert.True(SmartClientSettings.HasConnectionString("budget", "budget", SmartClientSettings.SqlServer, "SmartBudget"));
            }
        }

        [Fact]
        public void MainWindowShowsNavigatorTreeFromServerAndWorkingPeriod()
        {
            SmartClientSettings.Password = "budget";
            using (FormMain main = new FormMain())
            {
                main.Show();
                Application.DoEvents();

                UltraTree tree = Field<UltraTree>(main.Controls.OfType<FormNavigator>().Single(), "m_tree");
                Assert.Contains("Документы", ((TreeView)tree).Nodes.Cast<TreeNode>().Select(n => n.Text));
                UltraStatusBar statusBar = Field<UltraStatusBar>(main, "m_statusBar");
                Assert.Matches(@"^\S+  \[\S+-\S+\]$", statusBar.Panels["period"].Text);
                Assert.StartsWith("Смарт-Бюджет", main.Text);
            }
        }

        [Fact]
        public void ViewMenuSwitchesTabbedAndNormalWindowsAboutAndAccountStateOpen()
        {
            SmartClientSettings.Password = "budget";
            using (FormMain main = new FormMain())
            {
                main.Show();
                Form child = new Form { MdiParent = main, Text = "Окно" };
                child.Show();
                TabControl tabs = main.Controls.OfType<TabControl>().Single();

                ClickTool(main, "mds_tabbed");
                Assert.True(tabs.Visible);
                Assert.Equal(FormWindowState.Maximized, child.WindowState);
                Assert.Equal("Окно", tabs.TabPages[0].Text);

                ClickTool(main, "mds_default");
                Assert.False(tabs.Visible);
                Assert.Equal(FormWindowState.Normal, child.WindowState);

                bool infoShown = false;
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
                DataGridView state = Application.OpenForms["FormState"].Controls.OfType<DataGridView>().Single();
                Assert.Contains(state.Rows.Cast<DataGridViewRow>(), r => "03123001002".Equals(r.Cells[0].Value) && "Отказан".Equals(r.Cells[1].Value));
            }
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static void ClickOk(FormLogin login)
        {
            typeof(FormLogin).GetMethod("OkClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(login, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Нажатие пункта главного меню через обработчик окна
        /// </summary>
        private static void ClickTool(FormMain main, string key)
        {
            ToolBase tool = Field<UltraToolbarsManager>(main, "m_utm").Tools[key];
            typeof(FormMain).GetMethod("ToolClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { null, new ToolClickEventArgs(tool) });
        }
    }
}
