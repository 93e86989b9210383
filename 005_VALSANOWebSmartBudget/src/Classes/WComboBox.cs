/*
 * Shows a drop-down list on a document form whose items come either from a fixed list written in
 * the dictionary code or from the first table of a loaded dictionary, and maps the chosen item to
 * a stored value and a shown text. Items are filled once, on the first Draw or the first
 * selection, so a value set before drawing still finds its row. SetValue matches items by stored
 * value, SetText by text, and SetControlContent prefers the value when it is not empty. The change
 * handler is attached only after the base raises Initialized.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinToolTip;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Выпадающий список формы документа. Значения берутся, как у колонок-списков сетки, из кода
    /// справочника: "текст#значение@текст#значение" - постоянный список, иначе - справочник, поля
    /// которого заданы DictionaryFieldsList ("показываемое,хранимое" или одно поле для обоих).
    /// Value - хранимое значение выбранной строки, Text - ее текст.
    /// </summary>
    public class WComboBox : ControlTemplate
    {
        #region Поля

        private readonly ComboBox m_combo;

        /// <summary>
        /// Список значений уже заполнен
        /// </summary>
        private bool m_filled;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Создает выпадающий список по строке описания элемента
        /// </summary>
        public WComboBox(DataRow dataRow) : base(dataRow)
        {
            m_combo = new ComboBox();
            // DropDownList rules out free typing, so the selection is always one of the
            // ValueListItem objects or nothing, which GetValue and GetText rely on.
            m_combo.DropDownStyle = ComboBoxStyle.DropDownList;
            // Items are ValueListItem objects, and this makes the combo show their DisplayText
            // instead of their ToString.
            m_combo.DisplayMember = "DisplayText";
            m_control = m_combo;
            // SelectedIndexChanged is wired only in AfterInit, once initialization has finished.
            Initialized += AfterInit;
        }

        #endregion

        #region Инициализация и отрисовка

        private void AfterInit(object sender, EventArgs args)
        {
            SetHandlers(true);
        }

        protected override void SetHandlers(bool state)
        {
            if (state)
                m_combo.SelectedIndexChanged += OnChanged;
            else
                m_combo.SelectedIndexChanged -= OnChanged;
        }

        public override void Draw(Control container, UltraToolTipManager toolTipManager)
        {
            base.Draw(container, toolTipManager);
            FillItems();
        }

        /// <summary>
        /// Заполнить список значений (один раз)
        /// </summary>
        private void FillItems()
        {
            // The flag stops later Draw and Select calls from adding the items again; with an
            // empty DictionaryCode the list stays empty and every Select ends at index -1.
            if (m_filled || Misc.IsStringEmpty(DictionaryCode))
                return;
            // Set before loading, so a dictionary that fails to load or has wrong fields is not
            // retried; the list simply stays empty.
            m_filled = true;
            // A fixed list needs at least one '@': "A#1@B#2" gives items A and B with stored
            // values "1" and "2", while a single "A#1" is taken as a dictionary code.
            if (DictionaryCode.Contains("@"))
            {
                // Постоянные значения: после '#' хранимое значение, до него - показываемое
                foreach (string pair in DictionaryCode.Split('@'))
                {
                    string[] parts = pair.Split('#');
                    // A pair without '#', e.g. "C", uses "C" as both value and text; values here
                    // are always strings, unlike those read from dictionary rows.
                    m_combo.Items.Add(new ValueListItem(parts.Length > 1 ? parts[1] : parts[0], parts[0]));
                }
                return;
            }

            Dictionary dictionary = new Dictionary(DictionaryCode);
            if (!dictionary.GetDictionary())
            {
                ClientLogger.Error(string.Format("Ошибка загрузки справочника {0} для выпадающего списка {1}", DictionaryCode, ObjCode));
                return;
            }
            DataSet data = dictionary.DictionaryViewData;
            if (data == null || data.Tables.Count == 0)
                return;
            // "NAME,ID" shows NAME and stores ID; "NAME" or "NAME," uses NAME for both; a null
            // list gives an empty field name, which fails the column check below and is logged.
            string[] fields = (DictionaryFieldsList ?? "").Split(',');
            string textField = fields[0];
            string valueField = fields.Length > 1 && fields[1] != "" ? fields[1] : fields[0];
            DataTable table = data.Tables[0];
            // Both columns must exist in the first table, otherwise no items are added.
            if (!table.Columns.Contains(textField) || !table.Columns.Contains(valueField))
            {
                ClientLogger.Error(string.Format("Неверное значение DictionaryFieldsList = {0} выпадающего списка {1}", DictionaryFieldsList, ObjCode));
                return;
            }
            foreach (DataRow row in table.Rows)
                m_combo.Items.Add(new ValueListItem(row[valueField], row[textField].ToString()));
        }

        #endregion

        #region Значение

        /// <summary>
        /// Выбрать строку, у которой хранимое значение (byValue) или текст равны заданному
        /// </summary>
        private void Select(object key, bool byValue)
        {
            // Filling first lets a value set before Draw still be found.
            FillItems();
            int index = -1;
            // A key that Misc.IsStringEmpty treats as empty clears the selection.
            if (!Misc.IsStringEmpty(key))
            {
                string text = key.ToString().Trim();
                for (int i = 0; i < m_combo.Items.Count; i++)
                {
                    ValueListItem item = (ValueListItem)m_combo.Items[i];
                    object candidate = byValue ? item.DataValue : item.DisplayText;
                    // Both sides are compared as trimmed strings, so a stored 5 matches the key "5
                    // "; the loop stops at the first match, so with duplicate values or texts the
                    // earliest item is always chosen.
                    if (candidate != null && Misc.IsStringsEqual(candidate.ToString().Trim(), text))
                    {
                        index = i;
                        break;
                    }
                }
            }
            // -1 when nothing matched, which clears the selection; a change of index raises
            // SelectedIndexChanged and so OnChanged once handlers are attached.
            m_combo.SelectedIndex = index;
        }

        protected override object GetValue()
        {
            ValueListItem item = m_combo.SelectedItem as ValueListItem;
            return item == null ? null : item.DataValue;
        }

        protected override void SetValue(object value)
        {
            Select(value, true);
        }

        protected override string GetText()
        {
            ValueListItem item = m_combo.SelectedItem as ValueListItem;
            return item == null ? string.Empty : item.DisplayText;
        }

        protected override void SetText(string text)
        {
            Select(text, false);
        }

        public override void SetControlContent(ControlContent content)
        {
            base.SetControlContent(content);
            // When both are given, the value decides the row and the text is ignored.
            if (!Misc.IsStringEmpty(content.Value))
                Select(content.Value, true);
            else
                Select(content.Text, false);
        }

        /// <summary>
        /// Содержимое для документа: поле без ключа хранит само значение выбранной строки,
        /// поле с ключом - значение в ключе и текст в поле
        /// </summary>
        public override ControlContent GetContent()
        {
            object value = GetValue();
            // Without a key the stored value doubles as the text, so an empty selection gives
            // empty text and a null value.
            if (Misc.IsStringEmpty(FieldKey))
                return new ControlContent(value == null ? string.Empty : value.ToString(), value);
            return new ControlContent(GetText(), value);
        }

        #endregion
    }
}
