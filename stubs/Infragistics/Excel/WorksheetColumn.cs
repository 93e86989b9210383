// Stands in for Infragistics: a worksheet column.
namespace Infragistics.Excel
{
    /// <summary>Колонка листа.</summary>
    public class WorksheetColumn
    {
        /// <summary>Ширина в 1/256 ширины символа; 0 - по умолчанию.</summary>
        public int Width { get; set; }
    }
}
