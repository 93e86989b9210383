// Stand-in for Infragistics WinForms (UltraWinEditors): a date editor that may be empty, on DateTimePicker.
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    /// <summary>
    /// Редактор даты: пустой (Value = null, Text = "") или с датой; Delete очищает дату,
    /// выбор в календаре ставит её
    /// </summary>
    public class UltraDateTimeEditor : DateTimePicker
    {
        #region Fields
        private bool m_empty = true;
        /// <summary>Изменение идёт из кода стенда, событие не нужно</summary>
        private bool m_silent;
        /// <summary>Принятая дата (у пустого редактора — последняя бывшая в нём)</summary>
        private DateTime m_date;
        #endregion

        public UltraDateTimeEditor()
        {
            Format = DateTimePickerFormat.Custom;
            m_date = base.Value.Date;
            ShowEmpty();
        }

        #region Properties
        private static string Pattern
        {
            get { return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern; }
        }

        /// <summary>Дата или null, если редактор пуст</summary>
        public new object Value
        {
            get { return m_empty ? null : (object)m_date; }
        }

        /// <summary>Дата редактора (у пустого — последняя бывшая в нём)</summary>
        public DateTime DateTime
        {
            get { return m_date; }
        }

        /// <summary>Текст даты; пустая или нераспознанная строка очищает редактор</summary>
        public override string Text
        {
            get { return m_empty ? "" : m_date.ToString(Pattern); }
            set
            {
                object old = Value;
                DateTime date;
                if (DateTime.TryParse(value, out date))
                {
                    m_date = (date < MinDate ? MinDate : date > MaxDate ? MaxDate : date).Date;
                    SetShown(m_date);
                    m_empty = false;
                    CustomFormat = Pattern;
                }
                else
                    ShowEmpty();
                if (!Equals(old, Value))
                    base.OnValueChanged(EventArgs.Empty);
            }
        }

        /// <summary>Только чтение: изменения пользователя отменяются</summary>
        public bool ReadOnly { get; set; }

        public EmbeddableElementDisplayStyle DisplayStyle { get; set; }
        #endregion

        #region Overrides
        protected override void OnValueChanged(EventArgs e)
        {
            if (m_silent)
                return;
            if (ReadOnly)
            {
                SetShown(m_date);
                return;
            }
            m_date = base.Value.Date;
            m_empty = false;
            CustomFormat = Pattern;
            base.OnValueChanged(e);
        }

        /// <summary>Выбор в календаре даты, совпавшей со скрытой, тоже ставит дату</summary>
        protected override void OnCloseUp(EventArgs eventargs)
        {
            base.OnCloseUp(eventargs);
            if (m_empty && !ReadOnly)
                Text = base.Value.Date.ToString(Pattern);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!ReadOnly && (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back))
            {
                Text = "";
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
        #endregion

        private void ShowEmpty()
        {
            m_empty = true;
            CustomFormat = " ";
        }

        /// <summary>Ставит дату в календарь без события</summary>
        private void SetShown(DateTime date)
        {
            m_silent = true;
            base.Value = date;
            m_silent = false;
        }
    }
}
