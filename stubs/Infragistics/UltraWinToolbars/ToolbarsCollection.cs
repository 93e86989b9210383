// Stand-in for Infragistics WinForms (UltraWinToolbars): the tool bars of a manager.
using System.Collections.Generic;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Панели инструментов менеджера
    /// </summary>
    public class ToolbarsCollection
    {
        private readonly UltraToolbarsManager m_manager;
        internal readonly List<UltraToolbar> m_list = new List<UltraToolbar>();

        internal ToolbarsCollection(UltraToolbarsManager manager)
        {
            m_manager = manager;
        }

        /// <summary>
        /// Toolbars can be looked up here only by position, while the Infragistics collection can
        /// also be indexed by toolbar key.
        /// </summary>
        public UltraToolbar this[int index]
        {
            get { return m_list[index]; }
        }

        public void AddRange(UltraToolbar[] toolbars)
        {
            foreach (UltraToolbar toolbar in toolbars)
            {
                toolbar.m_manager = m_manager;
                m_list.Add(toolbar);
            }
            m_manager.Invalidate();
        }
    }
}
