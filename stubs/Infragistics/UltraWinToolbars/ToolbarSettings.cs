// Stand-in for Infragistics WinForms (UltraWinToolbars): docking and customizing switches (stored only).
namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Настройки панели; панели здесь не перетаскиваются, значения только хранятся
    /// </summary>
    public class ToolbarSettings
    {
        public DefaultableBoolean AllowCustomize { get; set; }
        public DefaultableBoolean AllowDockBottom { get; set; }
        public DefaultableBoolean AllowDockLeft { get; set; }
        public DefaultableBoolean AllowDockRight { get; set; }
        public DefaultableBoolean AllowDockTop { get; set; }
        public DefaultableBoolean AllowFloating { get; set; }
        public DefaultableBoolean AllowHiding { get; set; }
    }
}
