// Stands in for Infragistics: a custom summary calculator (declared; the stand-in shows no summaries).
namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Вычислитель пользовательского итога.</summary>
    public interface ICustomSummaryCalculator
    {
        void BeginCustomSummary(SummarySettings summarySettings, RowsCollection rows);

        void AggregateCustomSummary(SummarySettings summarySettings, UltraGridRow row);

        object EndCustomSummary(SummarySettings summarySettings, RowsCollection rows);
    }
}
