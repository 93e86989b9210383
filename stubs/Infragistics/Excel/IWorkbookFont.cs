// Stands in for Infragistics: the font of a cell format.
namespace Infragistics.Excel
{
    /// <summary>Шрифт формата ячейки.</summary>
    public interface IWorkbookFont
    {
        /// <summary>Полужирный.</summary>
        ExcelDefaultableBoolean Bold { get; set; }

        /// <summary>Высота в twips (1/20 пункта); 0 - по умолчанию.</summary>
        int Height { get; set; }
    }
}
