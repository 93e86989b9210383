// Stands in for Infragistics: the Office 2007 colour table (the scheme is only stored).
namespace Infragistics.Win
{
    /// <summary>Цветовая таблица Office 2007.</summary>
    public static class Office2007ColorTable
    {
        /// <summary>Текущая цветовая схема.</summary>
        public static Office2007ColorScheme ColorScheme { get; set; }
    }
}
