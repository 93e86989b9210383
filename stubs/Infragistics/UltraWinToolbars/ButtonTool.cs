// Stand-in for Infragistics WinForms (UltraWinToolbars): a button tool.
namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Кнопка
    /// </summary>
    public class ButtonTool : ToolBase
    {
        public ButtonTool(string key) : base(key)
        {
        }

        internal override ToolBase CreateInstance()
        {
            return new ButtonTool(Key);
        }
    }
}
