// Stands in for Infragistics: a grid cell (value in the row's DataRow, or kept by the grid for an unbound column).
using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Ячейка грида.</summary>
    public class UltraGridCell
    {
        private Appearance m_appearance;

        internal UltraGridCell(UltraGridRow row, UltraGridColumn column)
        {
            Row = row;
            Column = column;
        }

        /// <summary>Строка.</summary>
        public UltraGridRow Row { get; private set; }

        /// <summary>Колонка.</summary>
        public UltraGridColumn Column { get; private set; }

        /// <summary>Оформление ячейки.</summary>
        public Appearance Appearance
        {
            get { return m_appearance ?? (m_appearance = Row.Grid.CreateAppearance()); }
        }

        /// <summary>
        /// Значение. Присвоение приводит значение к типу колонки, пишет его в строку данных (и в
        /// редактор, если ячейка правится) и вызывает AfterCellUpdate (если значение изменилось).
        /// </summary>
        public object Value
        {
            get
            {
                DataColumn dataColumn = Column.DataColumn;
                if (dataColumn == null)
                {
                    object value;
                    return Row.UnboundValues.TryGetValue(Column, out value) ? value : null;
                }
                DataRow dataRow = Row.ListObject.Row;
                return dataRow.RowState == DataRowState.Deleted ? dataRow[dataColumn, DataRowVersion.Original] : dataRow[dataColumn];
            }
            set
            {
                object converted = Convert(value);
                if (Equals(converted, Value)) return;
                DataColumn dataColumn = Column.DataColumn;
                if (dataColumn == null)
                {
                    Row.UnboundValues[Column] = converted;
                    Row.Grid.InvalidateView();
                }
                else
                {
                    Row.ListObject.Row[dataColumn] = converted;
                }
                Row.Grid.ShowInEditor(this);
                // This stub raises only AfterCellUpdate; Infragistics also raises the cancellable
                // BeforeCellUpdate before a changed value is written.
                Row.Grid.FireAfterCellUpdate(this);
            }
        }

        /// <summary>Текст ячейки: в режиме правки - текст редактора, иначе - показываемый текст.</summary>
        public string Text
        {
            get
            {
                Control editor = Row.Grid.EditorOf(this);
                return editor != null ? editor.Text : DisplayText;
            }
        }

        /// <summary>Можно ли войти в режим правки.</summary>
        public bool CanEnterEditMode { get { return Row.Grid.CanEdit(this); } }

        /// <summary>В режиме ли правки ячейка.</summary>
        public bool IsInEditMode { get { return Row.Grid.EditorOf(this) != null; } }

        /// <summary>Начало выделения текста в редакторе.</summary>
        public int SelStart
        {
            get { TextBox box = Row.Grid.EditorOf(this) as TextBox; return box != null ? box.SelectionStart : 0; }
            set { TextBox box = Row.Grid.EditorOf(this) as TextBox; if (box != null) box.SelectionStart = value; }
        }

        /// <summary>Длина выделения текста в редакторе.</summary>
        public int SelLength
        {
            get { TextBox box = Row.Grid.EditorOf(this) as TextBox; return box != null ? box.SelectionLength : 0; }
            set { TextBox box = Row.Grid.EditorOf(this) as TextBox; if (box != null) box.SelectionLength = value; }
        }

        /// <summary>Делает ячейку активной.</summary>
        public void Activate()
        {
            Row.Grid.ActiveCell = this;
        }

        #region Внутреннее

        internal Appearance AppearanceIfAny { get { return m_appearance; } }

        /// <summary>Показываемый текст значения.</summary>
        internal string DisplayText
        {
            get
            {
                object value = Value;
                if (value == null || value == DBNull.Value) return "";
                if (Column.ValueList != null)
                {
                    foreach (ValueListItem item in Column.ValueList.ValueListItems)
                    {
                        if (SameValue(item.DataValue, value)) return item.DisplayText;
                    }
                }
                IFormatProvider provider = Column.FormatInfo ?? CultureInfo.CurrentCulture;
                IFormattable formattable = value as IFormattable;
                if (formattable != null && !string.IsNullOrEmpty(Column.Format)) return formattable.ToString(Column.Format, provider);
                if (value is DateTime && ((DateTime)value).TimeOfDay == TimeSpan.Zero) return ((DateTime)value).ToString("d", provider);
                return System.Convert.ToString(value, provider);
            }
        }

        /// <summary>Разбирает введённый текст в значение колонки (для списка - по тексту элемента).</summary>
        internal object ParseText(string text)
        {
            if (Column.ValueList != null)
            {
                foreach (ValueListItem item in Column.ValueList.ValueListItems)
                {
                    if (item.DisplayText == text) return item.DataValue;
                }
            }
            return text;
        }

        internal static bool SameValue(object a, object b)
        {
            if (Equals(a, b)) return true;
            return a != null && b != null && a != DBNull.Value && b != DBNull.Value
                && string.Equals(System.Convert.ToString(a, CultureInfo.InvariantCulture), System.Convert.ToString(b, CultureInfo.InvariantCulture));
        }

        /// <summary>Приводит значение к типу колонки (пустой текст у нестроковой колонки - DBNull).</summary>
        private object Convert(object value)
        {
            Type type = Column.DataColumn != null ? Column.DataColumn.DataType : null;
            if (value == null) return Column.DataColumn != null ? (object)DBNull.Value : null;
            // флажок несвязанной колонки-флажка хранится числом 1/0: его читают по тексту "1"
            if (type == null && value is bool && Column.Style == ColumnStyle.CheckBox) return (bool)value ? 1 : 0;
            if (value == DBNull.Value || type == null || type.IsInstanceOfType(value)) return value;
            string text = value as string;
            if (text != null)
            {
                if (text.Trim().Length == 0) return DBNull.Value;
                IFormatProvider provider = Column.FormatInfo ?? CultureInfo.CurrentCulture;
                if (type == typeof(bool)) return text == "1" || bool.Parse(text);
                if (type == typeof(DateTime)) return DateTime.Parse(text, provider);
                if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
                {
                    NumberFormatInfo numbers = NumberFormatInfo.GetInstance(provider);
                    text = text.Replace(" ", "").Replace("\u00a0", "").Replace(numbers.NumberGroupSeparator, "");
                    if (numbers.NumberDecimalSeparator != ".") text = text.Replace(".", numbers.NumberDecimalSeparator);
                    return System.Convert.ChangeType(decimal.Parse(text, NumberStyles.Number, numbers), type, provider);
                }
                return System.Convert.ChangeType(text, type, provider);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
        }

        #endregion
    }
}
