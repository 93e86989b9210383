// Stands in for Infragistics: one item of a value list.
namespace Infragistics.Win
{
    /// <summary>Элемент списка значений: значение и отображаемый текст.</summary>
    public class ValueListItem
    {
        public ValueListItem(object dataValue, string displayText)
        {
            DataValue = dataValue;
            DisplayText = displayText;
        }

        /// <summary>Значение.</summary>
        public object DataValue { get; set; }

        /// <summary>Отображаемый текст.</summary>
        public string DisplayText { get; set; }
    }
}
