// Stand-in for Infragistics WinForms (UltraWinToolbars): the tool instances of a tool bar or a pop-up menu.
using System;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Экземпляры инструментов на панели или в меню
    /// </summary>
    public class ToolsCollection : ToolsCollectionBase
    {
        private readonly UltraToolbar m_toolbar;
        private readonly PopupMenuTool m_menu;

        internal ToolsCollection(UltraToolbar toolbar)
        {
            m_toolbar = toolbar;
        }

        internal ToolsCollection(PopupMenuTool menu)
        {
            m_menu = menu;
        }

        public override UltraToolbarsManager ToolbarsManager
        {
            get { return m_toolbar != null ? m_toolbar.m_manager : m_menu.Manager; }
        }

        /// <summary>
        /// Добавляет инструмент; для корневого или уже размещённого создаётся новый экземпляр
        /// </summary>
        public ToolBase Add(ToolBase tool)
        {
            if (tool.m_isRoot || tool.m_owner != null)
                tool = tool.CreateInstance();
            return Put(tool);
        }

        public void AddRange(ToolBase[] tools)
        {
            foreach (ToolBase tool in tools)
                Add(tool);
        }

        /// <summary>Добавляет экземпляр корневого инструмента с ключом key</summary>
        public ToolBase AddTool(string key)
        {
            ToolBase root = ToolbarsManager == null ? null : ToolbarsManager.Tools[key];
            if (root == null)
                throw new ArgumentException(string.Format("Инструмент с ключом '{0}' не найден в менеджере", key), "key");
            return Add(root);
        }

        /// <summary>Строит элементы экземпляров, с разделителями перед началом групп</summary>
        internal void FillItems(ToolStripItemCollection items, bool inMenu)
        {
            foreach (ToolBase tool in m_list)
            {
                if (tool.InstanceProps != null && tool.InstanceProps.IsFirstInGroup && items.Count > 0)
                    items.Add(new ToolStripSeparator());
                items.Add(tool.CreateItem(inMenu));
            }
        }

        /// <summary>Экземпляр с заданным сочетанием клавиш (ищется и во вложенных меню)</summary>
        internal ToolBase FindByShortcut(Shortcut shortcut)
        {
            foreach (ToolBase tool in m_list)
            {
                if (tool.SharedProps.Shortcut == shortcut && tool.SharedProps.Enabled)
                    return tool;
                PopupMenuTool menu = tool.Root as PopupMenuTool;
                ToolBase found = menu == null || menu == m_menu ? null : menu.Tools.FindByShortcut(shortcut);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
