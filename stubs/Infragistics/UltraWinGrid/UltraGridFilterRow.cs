// Stands in for Infragistics: the filter row as a row object (the stand-in's filter row is not a grid row, so none is produced).
namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Строка фильтра.</summary>
    public class UltraGridFilterRow : UltraGridRow
    {
        private UltraGridFilterRow() : base(null, null)
        {
        }
    }
}
