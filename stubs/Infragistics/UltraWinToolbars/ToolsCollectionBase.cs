// Stand-in for Infragistics WinForms (UltraWinToolbars): a keyed collection of tools.
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Коллекция инструментов с доступом по ключу
    /// </summary>
    public abstract class ToolsCollectionBase
    {
        internal readonly List<ToolBase> m_list = new List<ToolBase>();

        /// <summary>Инструмент по ключу; null, если его нет</summary>
        public ToolBase this[string key]
        {
            get { return m_list.Find(tool => tool.Key == key); }
        }

        /// <summary>Менеджер, которому принадлежит коллекция</summary>
        public abstract UltraToolbarsManager ToolbarsManager { get; }

        /// <summary>Кладёт инструмент в коллекцию и обновляет вид менеджера</summary>
        internal ToolBase Put(ToolBase tool)
        {
            tool.m_owner = this;
            m_list.Add(tool);
            if (ToolbarsManager != null)
                ToolbarsManager.Invalidate();
            return tool;
        }
    }
}
