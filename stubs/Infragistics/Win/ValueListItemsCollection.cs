// Stands in for Infragistics: the items of a value list.
using System.Collections.ObjectModel;

namespace Infragistics.Win
{
    /// <summary>Элементы списка значений.</summary>
    public class ValueListItemsCollection : Collection<ValueListItem>
    {
        /// <summary>Добавляет элемент.</summary>
        public ValueListItem Add(object dataValue, string displayText)
        {
            ValueListItem item = new ValueListItem(dataValue, displayText);
            Add(item);
            return item;
        }
    }
}
