// Stand-in for Allabex.Reports.ReportCommonControl: a report parameter (row of the settings' controls table).
using System;
using System.Data;

namespace Allabex.Reports
{
    /// <summary>
    /// Параметр отчета: поле ввода, список, флажок, группа переключателей или дата
    /// </summary>
    public class ReportCommonControl
    {
        /// <summary>
        /// Значения флажка
        /// </summary>
        public const string CHECKED = "Вкл.";
        public const string UNCHECKED = "Выкл.";

        private readonly string m_code;
        private readonly string m_title;
        private readonly string m_type;
        private readonly string m_source;
        private readonly bool m_required;

        /// <summary>
        /// Текущее значение (для списков - выбранный элемент источника)
        /// </summary>
        public string Value;

        /// <param name="row">строка таблицы controls: code, title, type, source, value, required</param>
        /// <param name="begin">начало расчетного периода (значение "begin")</param>
        /// <param name="end">конец расчетного периода (значение "end")</param>
        /// <param name="current">текущая дата (значение "current")</param>
        public ReportCommonControl(DataRow row, string begin, string end, string current)
        {
            m_code = row["code"].ToString();
            m_title = row["title"].ToString();
            m_type = row["type"].ToString();
            m_source = row["source"].ToString();
            m_required = !row.IsNull("required") && Convert.ToBoolean(row["required"]);
            Value = row["value"].ToString();
            if (m_type.Equals("datebox", StringComparison.OrdinalIgnoreCase))
            {
                switch (Value.Trim().ToLowerInvariant())
                {
                    case "begin": Value = begin; break;
                    case "end": Value = end; break;
                    case "current": Value = current; break;
                }
            }
        }

        public string Code()
        {
            return m_code;
        }

        public string Title()
        {
            return m_title;
        }

        /// <summary>
        /// Тип: combobox, checkbox, optiongroup, datebox, textbox
        /// </summary>
        public string ControlType()
        {
            return m_type;
        }

        /// <summary>
        /// Элементы списка через запятую
        /// </summary>
        public string Source()
        {
            return m_source;
        }

        /// <summary>
        /// Параметр обязателен
        /// </summary>
        public bool Required()
        {
            return m_required;
        }
    }
}
