// Stands in for Infragistics: settings of one summary.
namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Настройки итога.</summary>
    public class SummarySettings
    {
        public SummarySettings(UltraGridColumn sourceColumn)
        {
            SourceColumn = sourceColumn;
        }

        /// <summary>Колонка-источник.</summary>
        public UltraGridColumn SourceColumn { get; private set; }
    }
}
