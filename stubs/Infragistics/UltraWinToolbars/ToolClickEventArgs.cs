// Stand-in for Infragistics WinForms (UltraWinToolbars): the data of ToolClick.
using System;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Данные нажатия: нажатый экземпляр инструмента
    /// </summary>
    public class ToolClickEventArgs : EventArgs
    {
        private readonly ToolBase m_tool;

        public ToolClickEventArgs(ToolBase tool)
        {
            m_tool = tool;
        }

        public ToolBase Tool
        {
            get { return m_tool; }
        }
    }

    public delegate void ToolClickEventHandler(object sender, ToolClickEventArgs e);
}
