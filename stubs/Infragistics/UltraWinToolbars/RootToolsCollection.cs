// Stand-in for Infragistics WinForms (UltraWinToolbars): the root tools of a manager.
using System;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Корневые инструменты менеджера; ключи уникальны
    /// </summary>
    public class RootToolsCollection : ToolsCollectionBase
    {
        private readonly UltraToolbarsManager m_manager;

        internal RootToolsCollection(UltraToolbarsManager manager)
        {
            m_manager = manager;
        }

        public override UltraToolbarsManager ToolbarsManager
        {
            get { return m_manager; }
        }

        public void Add(ToolBase tool)
        {
            if (this[tool.Key] != null)
                throw new ArgumentException(string.Format("Инструмент с ключом '{0}' уже есть в менеджере", tool.Key), "tool");
            tool.m_isRoot = true;
            Put(tool);
        }

        public void AddRange(ToolBase[] tools)
        {
            foreach (ToolBase tool in tools)
                Add(tool);
        }
    }
}
