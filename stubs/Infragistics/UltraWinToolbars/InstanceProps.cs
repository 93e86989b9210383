// Stand-in for Infragistics WinForms (UltraWinToolbars): the properties of one tool instance.
namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Свойства экземпляра инструмента
    /// </summary>
    public class InstanceProps
    {
        /// <summary>Перед экземпляром ставится разделитель</summary>
        public bool IsFirstInGroup { get; set; }
    }
}
