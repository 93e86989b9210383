// Stands in for Infragistics: a value list (data value / display text pairs of a drop-down column).
namespace Infragistics.Win
{
    /// <summary>Список значений для выпадающего списка.</summary>
    public class ValueList
    {
        private readonly ValueListItemsCollection m_items = new ValueListItemsCollection();

        /// <summary>Элементы.</summary>
        public ValueListItemsCollection ValueListItems { get { return m_items; } }

        /// <summary>Значение элемента по индексу.</summary>
        public object GetValue(int index)
        {
            return m_items[index].DataValue;
        }
    }
}
