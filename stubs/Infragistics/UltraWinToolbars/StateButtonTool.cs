// Stand-in for Infragistics WinForms (UltraWinToolbars): a button that keeps a checked state.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Кнопка-переключатель; состояние общее для корневого инструмента и всех экземпляров
    /// </summary>
    public class StateButtonTool : ToolBase
    {
        public StateButtonTool(string key, string optionSetKey) : base(key)
        {
        }

        public bool Checked
        {
            get { return SharedProps.m_checked; }
            set { SharedProps.SetChecked(value); }
        }

        internal override ToolBase CreateInstance()
        {
            return new StateButtonTool(Key, "");
        }

        /// <summary>Нажатие переключает состояние, затем поднимает ToolClick</summary>
        internal override void PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
        }
    }
}
