/*
 * Edits the user's calculation period and the log level. The date manager loads the current date,
 * period start and end, the period kind and the daily-change flag, and the pickers show them.
 * Editing any date or the period kind copies all three pickers into the manager, has it recompute
 * the period from the changed date, and writes the result back to the pickers. The m_updating flag
 * stops those write-backs from starting another round. OK saves the period through the manager and
 * changes the log level only when a different one is chosen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Настройки системы: расчетный период пользователя и уровень журнала
    /// </summary>
    public class FormSettings : Form
    {
        #region Fields

        /// <summary>
        /// Shared manager instance; the form reads and changes its period fields directly.
        /// </summary>
        private readonly DateManager m_dateManager = DateManager.GetDateManager();

        private DateTimePicker m_current;
        private DateTimePicker m_begin;
        private DateTimePicker m_end;
        private ComboBox m_showFor;
        private CheckBox m_changeDateEveryDay;
        private ComboBox m_logLevel;

        /// <summary>
        /// Даты переставляются программно, пересчет периода не нужен
        /// </summary>
        private bool m_updating;

        #endregion

        #region Constructors

        public FormSettings()
        {
            InitializeComponent();
            m_dateManager.GetData();
            if (m_dateManager.ShowForList != null)
            {
                m_showFor.Items.AddRange(m_dateManager.ShowForList);
            }
            // ShowFor counts from 1 while the list index counts from 0, so kind 2 selects index 1;
            // zero or a kind beyond the list leaves nothing selected.
            if (m_dateManager.ShowFor > 0 && m_dateManager.ShowFor <= m_showFor.Items.Count)
            {
                m_showFor.SelectedIndex = m_dateManager.ShowFor - 1;
            }
            m_changeDateEveryDay.Checked = m_dateManager.ChangeDateEveryDay;
            ShowDates();
            m_logLevel.SelectedItem = ClientLogger.LogLevel;
        }

        #endregion

        #region Private

        private void InitializeComponent()
        {
            Name = "FormSettings";
            Text = "Настройки";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 260);

            GroupBox period = new GroupBox();
            period.Text = "Расчетный период";
            period.SetBounds(12, 8, 356, 170);
            Controls.Add(period);
            m_current = AddDate(period, "Текущая дата", 0, DateManager.BaseDate.bdCurrent);
            m_begin = AddDate(period, "Начало периода", 1, DateManager.BaseDate.bdBegin);
            m_end = AddDate(period, "Конец периода", 2, DateManager.BaseDate.bdEnd);
            m_showFor = new ComboBox();
            m_showFor.DropDownStyle = ComboBoxStyle.DropDownList;
            m_showFor.SetBounds(150, 105, 190, 22);
            m_showFor.SelectedIndexChanged += delegate
            {
                m_dateManager.ShowFor = m_showFor.SelectedIndex + 1;
                DateChanged(DateManager.BaseDate.bdCurrent);
            };
            period.Controls.Add(m_showFor);
            m_changeDateEveryDay = new CheckBox();
            m_changeDateEveryDay.Text = "Менять текущую дату ежедневно";
            m_changeDateEveryDay.SetBounds(12, 135, 330, 22);
            period.Controls.Add(m_changeDateEveryDay);

            Label logLabel = new Label();
            logLabel.Text = "Уровень журнала";
            logLabel.SetBounds(24, 193, 120, 20);
            Controls.Add(logLabel);
            m_logLevel = new ComboBox();
            m_logLevel.DropDownStyle = ComboBoxStyle.DropDownList;
            m_logLevel.Items.AddRange(new object[] { "DEBUG", "ERROR", "OFF" });
            m_logLevel.SetBounds(162, 190, 190, 22);
            Controls.Add(m_logLevel);

            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(200, 226, 80, 26);
            ok.Click += OkClick;
            Controls.Add(ok);
            Button cancel = new Button();
            cancel.Text = "Отмена";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(288, 226, 80, 26);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private DateTimePicker AddDate(Control parent, string caption, int row, DateManager.BaseDate baseDate)
        {
            Label label = new Label();
            label.Text = caption;
            // Rows are 28 pixels apart: row 0 places the label at 23 and the picker at 20, and row
            // 2 at 79 and 76.
            label.SetBounds(12, 23 + row * 28, 130, 20);
            parent.Controls.Add(label);

            DateTimePicker date = new DateTimePicker();
            date.Format = DateTimePickerFormat.Short;
            date.SetBounds(150, 20 + row * 28, 190, 22);
            // Each picker passes its own base date, so the period is recomputed from the date the
            // user changed.
            date.ValueChanged += delegate { DateChanged(baseDate); };
            parent.Controls.Add(date);
            return date;
        }

        /// <summary>
        /// Изменена дата: период пересчитывается от нее по виду периода
        /// </summary>
        private void DateChanged(DateManager.BaseDate baseDate)
        {
            if (m_updating)
            {
                return;
            }
            // All three pickers are copied, not just the changed one, because the recomputation
            // starts from the whole current state; the time part is dropped.
            m_dateManager.Current = m_current.Value.Date;
            m_dateManager.Begin = m_begin.Value.Date;
            m_dateManager.End = m_end.Value.Date;
            m_dateManager.UpdatePeriodParams(baseDate);
            ShowDates();
        }

        private void ShowDates()
        {
            // Each assignment fires ValueChanged, and without the flag every one would recompute
            // the period from half-updated pickers.
            m_updating = true;
            m_current.Value = m_dateManager.Current;
            m_begin.Value = m_dateManager.Begin;
            m_end.Value = m_dateManager.End;
            m_updating = false;
        }

        /// <summary>
        /// Сохранение периода (локально и на сервере) и уровня журнала
        /// </summary>
        private void OkClick(object sender, EventArgs e)
        {
            m_dateManager.ChangeDateEveryDay = m_changeDateEveryDay.Checked;
            m_dateManager.Save();
            // A log level missing from the list leaves the box unselected, and then the level is
            // left as it is.
            if (m_logLevel.SelectedItem != null && (string)m_logLevel.SelectedItem != ClientLogger.LogLevel)
            {
                ClientLogger.LogLevel = (string)m_logLevel.SelectedItem;
            }
            DialogResult = DialogResult.OK;
        }

        #endregion
    }
}
