// Stands in for Infragistics: a group-by row (the stand-in never groups, so none is produced).
namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Строка группировки.</summary>
    public class UltraGridGroupByRow : UltraGridRow
    {
        private UltraGridGroupByRow() : base(null, null)
        {
        }
    }
}
