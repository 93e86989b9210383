/*
 * Provides a number field that filters keystrokes, reads its text as a decimal whether ',' or '.'
 * was typed, and writes numbers back in the current culture's notation. Parsing always normalises
 * the text and uses the invariant culture, while formatting always uses the current culture, so
 * every setter passes its input through the same parse-and-format path. GetContent pairs the text
 * as typed with the parsed decimal, which is null for empty or non-numeric text. Key filtering and
 * change notification are attached only once the base raises Initialized.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Поле ввода числа. Значение - decimal (null, если поле пустое), текст - число в записи
    /// текущей культуры; при вводе допускаются цифры, знак минус и разделитель "," или ".".
    /// </summary>
    public class WNumericEdit : ControlTemplate
    {
        #region Поля

        private readonly UltraTextEditor m_editor;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Создает поле ввода числа по строке описания элемента
        /// </summary>
        public WNumericEdit(DataRow dataRow) : base(dataRow)
        {
            m_editor = new UltraTextEditor();
            m_control = m_editor;
            Initialized += AfterInit;
        }

        #endregion

        #region Инициализация и обработчики

        private void AfterInit(object sender, EventArgs args)
        {
            m_editor.AutoSize = false;
            m_editor.TextAlign = HorizontalAlignment.Right;
            m_editor.DisplayStyle = EmbeddableElementDisplayStyle.Office2007;
            m_editor.KeyPress += Editor_KeyPress;
            SetHandlers(true);
        }

        protected override void SetHandlers(bool state)
        {
            if (state)
                m_editor.ValueChanged += OnChanged;
            else
                m_editor.ValueChanged -= OnChanged;
        }

        /// <summary>
        /// Пропускает только символы, из которых состоит число
        /// </summary>
        private void Editor_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters let Backspace and clipboard shortcuts through; pasted text is not
            // filtered and '-' is accepted at any position, so the text can still fail to parse
            // and GetValue then returns null.
            if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar) || e.KeyChar == '-')
                return;
            if (e.KeyChar == ',' || e.KeyChar == '.')
            {
                // Разделитель вводится в записи текущей культуры и только один раз
                e.Handled = true;
                // Either key inserts the current culture's separator; the check looks at the whole
                // text, so if the only separator is inside the selection, typing one more does
                // nothing.
                if (m_editor.Text.IndexOf(DecimalSeparator, StringComparison.Ordinal) < 0)
                    m_editor.SelectedText = DecimalSeparator;
                return;
            }
            e.Handled = true;
        }

        #endregion

        #region Значение

        private static string DecimalSeparator
        {
            get { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; }
        }

        /// <summary>
        /// Разобрать число из текста с любым из разделителей; null - текст пуст или не число
        /// </summary>
        private static object ParseNumber(string text)
        {
            if (text == null || text.Trim() == string.Empty)
                return null;
            // Removes plain and non-breaking spaces and turns commas into dots: "1 234,5" becomes
            // "1234.5" and parses to 1234.5, whereas "1,234.5" becomes "1.234.5" and yields null.
            string normalized = text.Replace(" ", "").Replace("\u00a0", "").Replace(",", ".");
            decimal number;
            // NumberStyles.Number accepts a leading or trailing sign, surrounding whitespace and a
            // '.' decimal point under the invariant culture.
            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                return number;
            return null;
        }

        /// <summary>
        /// Число в записи текущей культуры
        /// </summary>
        private static string FormatNumber(object value)
        {
            if (value == null || value == DBNull.Value)
                return string.Empty;
            // String input is parsed first, so "12,5" and "12.5" both format the same way, and
            // non-numeric text becomes empty.
            if (value is string)
                value = ParseNumber((string)value);
            // Other values go through Convert.ToDecimal, e.g. the double 12.5 shows as "12,5"
            // where the culture uses a comma; a value that cannot convert throws.
            return value == null ? string.Empty : Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.CurrentCulture);
        }

        protected override object GetValue()
        {
            return ParseNumber(m_editor.Text);
        }

        protected override void SetValue(object value)
        {
            m_editor.Text = FormatNumber(value);
        }

        protected override string GetText()
        {
            return m_editor.Text;
        }

        protected override void SetText(string text)
        {
            m_editor.Text = FormatNumber(text);
        }

        public override void SetControlContent(ControlContent content)
        {
            base.SetControlContent(content);
            // The value wins; the text is used only when the value is null, and a DBNull value
            // gives an empty field.
            m_editor.Text = FormatNumber(content.Value ?? content.Text);
        }

        public override ControlContent GetContent()
        {
            // The text is kept as typed and not reformatted; only the value is parsed.
            return new ControlContent(m_editor.Text, ParseNumber(m_editor.Text));
        }

        protected override void ProcessMaxLength()
        {
            // A zero or negative MaxLength leaves the editor's own limit unchanged.
            if (MaxLength > 0)
                m_editor.MaxLength = MaxLength;
        }

        protected override void SetReadonlyColor()
        {
            // A writable editor keeps whatever background it has; only a read-only one is
            // recoloured.
            if (m_editor.ReadOnly)
                m_editor.BackColor = ReadonlyColor;
        }

        #endregion
    }
}
