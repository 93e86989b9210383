// Stand-in for Infragistics WinForms (UltraWinToolbars): the tool bars manager of a form, on ToolStrip/ContextMenuStrip.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Менеджер панелей формы: панели (полосы ToolStrip в верхней области), корневые инструменты,
    /// контекстные меню, сочетания клавиш, слияние с менеджером MDI-родителя
    /// </summary>
    public class UltraToolbarsManager : Component, ISupportInitialize, IMessageFilter
    {
        #region Fields
        private const int WM_KEYDOWN = 0x100;
        private const int WM_SYSKEYDOWN = 0x104;

        /// <summary>Живые менеджеры (для поиска менеджера MDI-родителя и дочерних форм)</summary>
        private static readonly List<UltraToolbarsManager> s_managers = new List<UltraToolbarsManager>();

        private readonly ToolbarsCollection m_toolbars;
        private readonly RootToolsCollection m_tools;
        private readonly ToolbarSettings m_toolbarSettings = new ToolbarSettings();
        private readonly List<UltraToolbarsDockArea> m_dockAreas = new List<UltraToolbarsDockArea>();
        private readonly List<KeyValuePair<ContextMenuStrip, string>> m_contextMenus = new List<KeyValuePair<ContextMenuStrip, string>>();
        private ContainerControl m_container;
        private bool m_initializing;
        private bool m_rebuildPending;
        /// <summary>Менеджер родителя, в который слиты панели этого менеджера</summary>
        private UltraToolbarsManager m_mergedInto;
        /// <summary>Менеджер активной дочерней формы, слитый в этот</summary>
        private UltraToolbarsManager m_mergedChild;
        #endregion

        #region .ctor
        public UltraToolbarsManager()
        {
            m_toolbars = new ToolbarsCollection(this);
            m_tools = new RootToolsCollection(this);
            MdiMergeable = true;
            s_managers.Add(this);
            Application.AddMessageFilter(this);
        }

        public UltraToolbarsManager(IContainer container) : this()
        {
            container.Add(this);
        }
        #endregion

        #region Properties
        public ToolbarsCollection Toolbars
        {
            get { return m_toolbars; }
        }

        public RootToolsCollection Tools
        {
            get { return m_tools; }
        }

        public ToolbarSettings ToolbarSettings
        {
            get { return m_toolbarSettings; }
        }

        /// <summary>Форма (контейнер), на которой стоят панели</summary>
        public ContainerControl DockWithinContainer
        {
            get { return m_container; }
            set
            {
                m_container = value;
                Form form = value as Form;
                if (form != null)
                {
                    form.MdiChildActivate += delegate { MergeActiveChild(); };
                    // Mono не вызывает MdiChildActivate, когда после закрытия дочерней формы активна оставшаяся
                    foreach (MdiClient client in ControlsOf(form).OfType<MdiClient>())
                        client.ControlRemoved += delegate { MergeActiveChild(); };
                    form.FormClosed += delegate { Unmerge(); };
                }
            }
        }

        /// <summary>Панели сливаются с панелями менеджера MDI-родителя</summary>
        public bool MdiMergeable { get; set; }

        /// <summary>Менеджер MDI-родителя формы, если он есть</summary>
        public UltraToolbarsManager MdiParentManager
        {
            get
            {
                Form form = m_container as Form;
                return form == null || form.MdiParent == null ? null : Find(form.MdiParent);
            }
        }

        /// <summary>
        /// In this stub these settings are only stored and never read, so menus, customization and
        /// toolbar look stay as ToolStrip draws them. In Infragistics they change how the toolbars
        /// and menus behave.
        /// </summary>
        public DefaultableBoolean AlwaysShowMenusExpanded { get; set; }
        public int DesignerFlags { get; set; }
        public bool LockToolbars { get; set; }
        public MenuAnimationStyle MenuAnimationStyle { get; set; }
        public RuntimeCustomizationOptions RuntimeCustomizationOptions { get; set; }
        public int ShowFullMenusDelay { get; set; }
        public bool ShowQuickCustomizeButton { get; set; }
        public bool ShowShortcutsInToolTips { get; set; }
        public ToolbarStyle Style { get; set; }
        #endregion

        #region Events
        public event ToolClickEventHandler ToolClick;

        internal void OnToolClick(ToolBase tool)
        {
            if (ToolClick != null)
                ToolClick(this, new ToolClickEventArgs(tool));
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Назначает контролу контекстное меню из корневого раскрывающегося инструмента popupKey
        /// </summary>
        public void SetContextMenuUltra(Control control, string popupKey)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            m_contextMenus.Add(new KeyValuePair<ContextMenuStrip, string>(menu, popupKey));
            control.ContextMenuStrip = menu;
            // Меню и менеджер живут, пока жив контрол
            control.Disposed += delegate
            {
                menu.Dispose();
                // Disposing any control that was given a context menu here also disposes this
                // whole manager, together with its strips and its message filter. Infragistics
                // does not dispose the manager when such a control is disposed.
                Dispose();
            };
            Rebuild();
        }

        /// <summary>Заново сливает панели с менеджером MDI-родителя</summary>
        public void RefreshMerge()
        {
            Rebuild();
            UltraToolbarsManager parent = MdiParentManager;
            if (parent != null)
                parent.MergeActiveChild();
        }
        #endregion

        #region ISupportInitialize
        public void BeginInit()
        {
            m_initializing = true;
        }

        public void EndInit()
        {
            m_initializing = false;
            Rebuild();
        }
        #endregion

        #region View
        internal void AddDockArea(UltraToolbarsDockArea area)
        {
            m_dockAreas.Add(area);
            Invalidate();
        }

        /// <summary>
        /// Вид устарел: перестраивается в очереди сообщений формы (после всех изменений текущего
        /// кода), а пока окна нет — сразу
        /// </summary>
        internal void Invalidate()
        {
            if (m_initializing || m_rebuildPending)
                return;
            Control host = m_container;
            if (host == null || !host.IsHandleCreated || host.IsDisposed)
            {
                Rebuild();
                return;
            }
            m_rebuildPending = true;
            host.BeginInvoke(new MethodInvoker(Rebuild));
        }

        /// <summary>Перестраивает полосы панелей и контекстные меню</summary>
        private void Rebuild()
        {
            m_rebuildPending = false;
            if (m_initializing || (m_container != null && m_container.IsDisposed))
                return;
            foreach (UltraToolbar toolbar in m_toolbars.m_list)
                toolbar.Rebuild();
            foreach (KeyValuePair<ContextMenuStrip, string> pair in m_contextMenus)
            {
                DisposeItems(pair.Key.Items);
                PopupMenuTool menu = m_tools[pair.Value] as PopupMenuTool;
                if (menu != null)
                    menu.Tools.FillItems(pair.Key.Items, true);
            }
            PlaceStrips();
        }

        /// <summary>
        /// Кладёт полосы в верхнюю область: свои и слитой дочерней формы; слитые отдаёт родителю
        /// </summary>
        private void PlaceStrips()
        {
            if (m_mergedInto != null)
            {
                m_mergedInto.PlaceStrips();
                return;
            }
            UltraToolbarsDockArea top = m_dockAreas.Find(area => area.DockedPosition == DockedPosition.Top);
            if (top == null)
                return;
            List<UltraToolbar> toolbars = new List<UltraToolbar>(m_toolbars.m_list);
            if (m_mergedChild != null)
                toolbars.AddRange(m_mergedChild.m_toolbars.m_list);
            top.SuspendLayout();
            foreach (Control strip in new List<Control>(ControlsOf(top)))
            {
                if (!toolbars.Exists(toolbar => toolbar.Strip == strip))
                    top.Controls.Remove(strip);
            }
            foreach (UltraToolbar toolbar in toolbars)
            {
                if (toolbar.Strip.Parent != top)
                    top.Controls.Add(toolbar.Strip);
            }
            top.ResumeLayout(true);
        }

        /// <summary>Сливает панели активной дочерней MDI-формы в этот менеджер</summary>
        private void MergeActiveChild()
        {
            Form form = m_container as Form;
            Form active = form == null ? null : form.ActiveMdiChild;
            UltraToolbarsManager child = active == null ? null : Find(active);
            if (child != null && !child.MdiMergeable)
                child = null;
            if (m_mergedChild != null && m_mergedChild != child)
                m_mergedChild.Unmerge();
            m_mergedChild = child;
            if (child != null)
                child.m_mergedInto = this;
            PlaceStrips();
        }

        /// <summary>Возвращает слитые панели из менеджера родителя</summary>
        private void Unmerge()
        {
            UltraToolbarsManager parent = m_mergedInto;
            if (parent == null)
                return;
            m_mergedInto = null;
            if (parent.m_mergedChild == this)
                parent.m_mergedChild = null;
            parent.PlaceStrips();
            PlaceStrips();
        }

        private static IEnumerable<Control> ControlsOf(Control control)
        {
            foreach (Control child in control.Controls)
                yield return child;
        }

        private static UltraToolbarsManager Find(Control container)
        {
            return s_managers.Find(manager => manager.m_container == container);
        }

        internal static void DisposeItems(ToolStripItemCollection items)
        {
            ToolStripItem[] old = new ToolStripItem[items.Count];
            items.CopyTo(old, 0);
            items.Clear();
            foreach (ToolStripItem item in old)
            {
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null)
                    DisposeItems(dropDown.DropDownItems);
                item.Dispose();
            }
        }
        #endregion

        #region Shortcuts
        /// <summary>
        /// Нажатие сочетания клавиш в форме менеджера (или в контроле с его контекстным меню)
        /// нажимает экземпляр с этим сочетанием
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN)
                return false;
            Control target = Control.FromChildHandle(m.HWnd);
            if (target == null || !IsKeyTarget(target))
                return false;
            Shortcut shortcut = (Shortcut)(int)((Keys)(int)m.WParam | Control.ModifierKeys);
            ToolBase tool = null;
            foreach (UltraToolbar toolbar in m_toolbars.m_list)
                tool = tool ?? toolbar.Tools.FindByShortcut(shortcut);
            foreach (KeyValuePair<ContextMenuStrip, string> pair in m_contextMenus)
            {
                PopupMenuTool menu = m_tools[pair.Value] as PopupMenuTool;
                if (menu != null)
                    tool = tool ?? menu.Tools.FindByShortcut(shortcut);
            }
            if (tool == null)
                return false;
            tool.PerformClick();
            return true;
        }

        private bool IsKeyTarget(Control target)
        {
            Form form = target.FindForm();
            if (m_container != null && form != null && (form == m_container || form.MdiParent == m_container))
                return true;
            for (Control c = target; c != null; c = c.Parent)
            {
                if (c.ContextMenuStrip != null && m_contextMenus.Exists(pair => pair.Key == c.ContextMenuStrip))
                    return true;
            }
            return false;
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Application.RemoveMessageFilter(this);
                s_managers.Remove(this);
                Unmerge();
                foreach (UltraToolbar toolbar in m_toolbars.m_list)
                    toolbar.Strip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
