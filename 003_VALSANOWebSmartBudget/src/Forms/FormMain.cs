/*
 * Builds the main MDI window in code: a tab strip for child windows, a navigator docked on the
 * left behind a splitter, a status bar with status, progress and period panels, and a toolbar
 * manager that holds the main menu. The menu comes from a DataTable described in code. Each tool
 * key maps to a plugin call string, and ToolClick runs that plugin with ResolveArgument supplying
 * its parameters. On Load the session starts, reading complex data, the period and the BKS
 * version, and the title is set. ShowMDITabbed switches modes, and RefreshMdiTabs keeps the tabs
 * in step with the child windows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinToolbars;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Client;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Главное окно: MDI-контейнер "FormMain" с главным меню, панелью инструментов, в которую
    /// сливаются панели дочерних окон, навигатором слева и строкой состояния
    /// </summary>
    public class FormMain : Form
    {
        #region Fields

        private UltraToolbarsManager m_utm;
        private UltraStatusBar m_statusBar;
        private StatusBarManager m_statusBarManager;
        private TabControl m_mdiTabs;
        private FormNavigator m_navigator;

        /// <summary>
        /// Строки вызова плагинов по ключам инструментов меню
        /// </summary>
        private readonly Dictionary<string, string> m_callStrings = new Dictionary<string, string>();

        /// <summary>
        /// Дочерние окна показываются вкладками
        /// </summary>
        private bool m_tabbed;

        #endregion

        #region Constructors

        public FormMain()
        {
            // InitializeComponent must run before BuildMenu, because the menu tools are added to
            // the m_utm created there.
            InitializeComponent();
            BuildMenu(LoadMenuDefinition());
            Load += FormMainLoad;
        }

        #endregion

        #region Public

        /// <summary>
        /// Дочерние окна вкладками (true) или обычными MDI-окнами (false)
        /// </summary>
        public void ShowMDITabbed(bool tabbed)
        {
            // Tabbed mode maximizes every child and plain mode restores each one to normal; when
            // tabs are off, RefreshMdiTabs returns at once, so the old pages stay in the hidden
            // strip.
            m_tabbed = tabbed;
            m_mdiTabs.Visible = tabbed;
            foreach (Form child in MdiChildren)
            {
                child.WindowState = tabbed ? FormWindowState.Maximized : FormWindowState.Normal;
            }
            RefreshMdiTabs();
        }

        #endregion

        #region Private

        /// <summary>
        /// BringToFront moves the splitter ahead of the navigator in docking order, so it docks
        /// just to the navigator's right and resizes it.
        /// </summary>
        private void InitializeComponent()
        {
            Name = "FormMain";
            Text = "Бюджет";
            IsMdiContainer = true;
            WindowState = FormWindowState.Maximized;
            Width = 1024;
            Height = 700;

            m_mdiTabs = new TabControl();
            m_mdiTabs.Dock = DockStyle.Top;
            m_mdiTabs.Height = 24;
            m_mdiTabs.Visible = false;
            m_mdiTabs.SelectedIndexChanged += MdiTabSelected;
            Controls.Add(m_mdiTabs);

            m_navigator = new FormNavigator();
            m_navigator.TopLevel = false;
            m_navigator.FormBorderStyle = FormBorderStyle.None;
            m_navigator.Dock = DockStyle.Left;
            m_navigator.Width = 260;
            Controls.Add(m_navigator);
            Splitter splitter = new Splitter();
            splitter.Dock = DockStyle.Left;
            Controls.Add(splitter);
            splitter.BringToFront();
            m_navigator.Show();

            m_statusBar = new UltraStatusBar();
            UltraStatusPanel status = m_statusBar.Panels.Add(StatusBarManager.STATUS_KEY);
            status.SizingMode = PanelSizingMode.Spring;
            UltraStatusPanel progress = m_statusBar.Panels.Add(StatusBarManager.PROGRESS_KEY);
            progress.Style = PanelStyle.ProgressBar;
            progress.Width = 200;
            m_statusBar.Panels.Add(StatusBarManager.PERIOD_KEY).SizingMode = PanelSizingMode.Automatic;
            Controls.Add(m_statusBar);

            m_utm = new UltraToolbarsManager();
            m_utm.DockWithinContainer = this;
            m_utm.ToolClick += ToolClick;
            UltraToolbarsDockArea top = new UltraToolbarsDockArea();
            top.DockedPosition = DockedPosition.Top;
            top.ToolbarsManager = m_utm;
            Controls.Add(top);

            MdiChildActivate += delegate { RefreshMdiTabs(); };
            // вкладки следуют заголовкам дочерних окон и их закрытию (закрытие последнего MdiChildActivate не вызывает);
            // Mono сам не перерисовывает заголовок дочернего окна при смене текста, а переустановка рамки перерисовывает
            MdiClient client = Controls.OfType<MdiClient>().Single();
            client.ControlAdded += delegate(object sender, ControlEventArgs e)
            {
                Form child = (Form)e.Control;
                child.TextChanged += delegate { child.FormBorderStyle = child.FormBorderStyle; RefreshMdiTabs(); };
            };
            client.ControlRemoved += delegate { RefreshMdiTabs(); };
        }

        private void FormMainLoad(object sender, EventArgs e)
        {
            // StartSession runs before the title is set, because the title depends on
            // ObjectManager.IsOnline. The complex name is used if it is set, otherwise the form's
            // own text; for example "X - user (автономная работа)" when offline.
            StartSession();
            string title = string.IsNullOrEmpty(SmartClientSettings.ComplexName) ? Text : SmartClientSettings.ComplexName;
            Text = string.Format("{0} - {1}{2}", title, SmartClientSettings.UserName,
                                 ObjectManager.IsOnline ? string.Empty : " (автономная работа)");
        }

        /// <summary>
        /// Данные комплекса (заголовок окна), расчетный период в строке состояния,
        /// версия БКС и настройки подписи
        /// </summary>
        private void StartSession()
        {
            ComplexData complexData = new ComplexData();
            ObjectManager manager = ObjectManager.PrepareManager(complexData);
            // PrepareManager may return null; then, as when no object comes back, only a warning
            // is logged and the session still continues.
            object data = manager == null ? null : manager.GetManagedObject();
            if (data == null)
            {
                ClientLogger.Warn("Данные о комплексе не получены");
            }
            else if (!ComplexData.Loaded || string.IsNullOrEmpty(ComplexData.Title))
            {
                // данные без заголовка: перечитываем их из кэша, куда их записал менеджер
                complexData.GetFromFileCache();
            }

            // The period count is updated only when online, but the status bar is filled in either
            // case.
            if (ObjectManager.IsOnline)
            {
                DateManager.UpdateCountPeriod();
            }
            // The status bar manager is created after the period update, so its first fill already
            // shows the updated period.
            m_statusBarManager = new StatusBarManager(m_statusBar, null);
            m_statusBarManager.SetStatusBarInfo(m_statusBar, true, true);
            // период, измененный в настройках, виден по возвращении в главное окно
            Activated += delegate { m_statusBarManager.SetStatusBarInfo(m_statusBar, true, true); };

            if (ObjectManager.IsOnline)
            {
                string version = CommonUtils.GetBksVersion();
                // The status panel shows the BKS version, or is cleared when the server returns
                // none.
                m_statusBar.Panels[StatusBarManager.STATUS_KEY].Text = string.IsNullOrEmpty(version)
                    ? string.Empty
                    : string.Format("Версия БКС {0}", version);

                ServerResult crypto = CryptoSettings.GetCryptoSettings();
                // Signature settings are only logged: a failed result, or data of another type,
                // gives null and a warning with the server's message.
                CryptoSettings settings = crypto.Success ? ((ServerQueryResult)crypto).Data as CryptoSettings : null;
                if (settings != null)
                {
                    ClientLogger.Debug(string.Format("Настройки подписи: сертификат [{0}], провайдер [{1}]", settings.CertID, settings.Provider));
                }
                else
                {
                    ClientLogger.Warn(string.Format("Настройки подписи не получены. {0}", crypto.UserMessage));
                }
            }
        }

        /// <summary>
        /// Описание меню
        /// </summary>
        private static DataTable LoadMenuDefinition()
        {
            // Each popup row must come before its children, because BuildMenu looks up the parent
            // among the popups already built; top-level rows have a null parent.
            DataTable menu = CreateMenuTable();
            AddMenuRow(menu, "m_file", null, "Файл", null, UToolsType.MenuPopup);
            AddMenuRow(menu, "settings", "m_file", "Настройки", "SmartBudget.Settings()", UToolsType.Button);
            AddMenuRow(menu, "acc_state", "m_file", "Состояние счетов", "SmartBudget.ExecLS()", UToolsType.Button);
            AddMenuRow(menu, "print_list", "m_file", "Печать списка", "SmartBudget.PrintList()", UToolsType.Button);
            AddMenuRow(menu, "m_view", null, "Вид", null, UToolsType.MenuPopup);
            // Three View items share one call string; the plugin can tell them apart through the
            // KEY argument, which ResolveArgument fills with the pressed tool key.
            AddMenuRow(menu, "v_navigator", "m_view", "Навигатор", "SmartBudget.FormMenuCommand()", UToolsType.Button);
            AddMenuRow(menu, "mds_tabbed", "m_view", "Окна вкладками", "SmartBudget.FormMenuCommand()", UToolsType.Button);
            AddMenuRow(menu, "mds_default", "m_view", "Обычные окна", "SmartBudget.FormMenuCommand()", UToolsType.Button);
            AddMenuRow(menu, "m_help", null, "Справка", null, UToolsType.MenuPopup);
            AddMenuRow(menu, "info", "m_help", "О программе", "SmartBudget.Info()", UToolsType.Button);
            return menu;
        }

        private static DataTable CreateMenuTable()
        {
            DataTable menu = new DataTable("menu");
            menu.Columns.Add("KEY", typeof(string));
            menu.Columns.Add("PARENT", typeof(string));
            menu.Columns.Add("TITLE", typeof(string));
            menu.Columns.Add("EXECUTE", typeof(string));
            // The column is typed UToolsType, so BuildMenu can cast the cell straight back to the
            // enum.
            menu.Columns.Add("TYPE", typeof(UToolsType));
            return menu;
        }

        private static void AddMenuRow(DataTable menu, string key, string parent, string title, string execute, UToolsType type)
        {
            menu.Rows.Add(key, parent, title, execute, type);
        }

        /// <summary>
        /// Строит главное меню по описанию
        /// </summary>
        private void BuildMenu(DataTable menu)
        {
            UltraToolbar mainMenu = new UltraToolbar(UToolbarType.MainMenu.ToString());
            m_utm.Toolbars.AddRange(new UltraToolbar[] { mainMenu });

            Dictionary<string, PopupMenuTool> popups = new Dictionary<string, PopupMenuTool>();
            foreach (DataRow row in menu.Rows)
            {
                string key = row["KEY"].ToString();
                // Any type other than Button becomes a popup and is registered in popups, so later
                // rows can be attached to it.
                ToolBase tool = (UToolsType)row["TYPE"] == UToolsType.Button ? new ButtonTool(key) : (ToolBase)(popups[key] = new PopupMenuTool(key));
                tool.SharedProps.Caption = row["TITLE"].ToString();
                m_utm.Tools.Add(tool);
                // Popups store a null call string, which ToolClick ignores.
                m_callStrings[key] = row["EXECUTE"] as string;

                string parent = row["PARENT"] as string;
                (string.IsNullOrEmpty(parent) ? mainMenu.Tools : popups[parent].Tools).AddTool(key);
            }
        }

        /// <summary>
        /// Нажатие пункта меню: вызов плагина пункта
        /// </summary>
        private void ToolClick(object sender, ToolClickEventArgs e)
        {
            string callString;
            // Keys that are not in the menu, and popups with no call string, do nothing.
            if (!m_callStrings.TryGetValue(e.Tool.Key, out callString) || string.IsNullOrEmpty(callString))
            {
                return;
            }
            Utils.ExecutePlugin(callString, ResolveArgument, e.Tool.Key);
        }

        /// <summary>
        /// Параметры вызова плагинов главного меню
        /// </summary>
        private object ResolveArgument(string arg, string pressedToolKey, string[] args)
        {
            // Resolves the arguments named in a call string to the form name, the pressed key, the
            // raw args or the connection string; any other name resolves to null.
            switch (arg)
            {
                case "FORM":
                    return Name;
                case "KEY":
                    return pressedToolKey;
                case "ARGS":
                    return args;
                case "CONN_PARAMS":
                    return SmartClientSettings.ConnectionString;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Вкладки по открытым дочерним окнам, активное выбрано
        /// </summary>
        private void RefreshMdiTabs()
        {
            if (!m_tabbed)
            {
                return;
            }
            // The handler is detached while the tabs are rebuilt, since clearing and selecting
            // tabs raise SelectedIndexChanged, which would activate children and re-enter this
            // method.
            m_mdiTabs.SelectedIndexChanged -= MdiTabSelected;
            m_mdiTabs.TabPages.Clear();
            foreach (Form child in MdiChildren)
            {
                // развёрнуто только активное окно: развёртывание другого активировало бы его снова
                if (child == ActiveMdiChild && child.WindowState != FormWindowState.Maximized)
                {
                    child.WindowState = FormWindowState.Maximized;
                }
                TabPage page = new TabPage(child.Text);
                // The tab keeps its child in Tag, so MdiTabSelected can activate it.
                page.Tag = child;
                m_mdiTabs.TabPages.Add(page);
                if (child == ActiveMdiChild)
                {
                    m_mdiTabs.SelectedTab = page;
                }
            }
            m_mdiTabs.SelectedIndexChanged += MdiTabSelected;
        }

        private void MdiTabSelected(object sender, EventArgs e)
        {
            Form child = m_mdiTabs.SelectedTab == null ? null : m_mdiTabs.SelectedTab.Tag as Form;
            // Only a non-active child is activated, because activation raises MdiChildActivate and
            // RefreshMdiTabs again, which would otherwise loop.
            if (child != null && child != ActiveMdiChild)
            {
                child.Activate();
            }
        }

        #endregion
    }
}
