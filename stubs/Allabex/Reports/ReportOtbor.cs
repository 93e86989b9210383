// Stand-in for Allabex.Reports.ReportOtbor: a report selection of dictionary records (row of the settings' otbors table).
using System;
using System.Data;

namespace Allabex.Reports
{
    /// <summary>
    /// Отбор отчета: выбранные записи справочника
    /// </summary>
    public class ReportOtbor
    {
        private readonly string m_code;
        private readonly string m_title;
        private readonly string m_dictCode;
        private readonly bool m_required;

        /// <summary>
        /// Линки выбранных записей через запятую
        /// </summary>
        public string SelectedLinks = "";

        /// <param name="row">строка таблицы otbors: code, title, dict_code, required</param>
        public ReportOtbor(DataRow row)
        {
            m_code = row["code"].ToString();
            m_title = row["title"].ToString();
            m_dictCode = row["dict_code"].ToString();
            m_required = !row.IsNull("required") && Convert.ToBoolean(row["required"]);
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
        /// Код справочника, из которого выбираются записи
        /// </summary>
        public string DictCode()
        {
            return m_dictCode;
        }

        public bool Required()
        {
            return m_required;
        }
    }
}
