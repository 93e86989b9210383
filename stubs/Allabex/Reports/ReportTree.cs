// Stand-in for Allabex.Reports.ReportTree: a report tree selection (row of the settings' trees table).
using System.Data;

namespace Allabex.Reports
{
    /// <summary>
    /// Дерево отчета: выбранный узел иерархического справочника;
    /// пока узел не выбран, выбранным считается корень (название самого дерева)
    /// </summary>
    public class ReportTree
    {
        private readonly string m_code;
        private readonly string m_name;
        private readonly string m_dictCode;

        /// <summary>
        /// Линк выбранного узла
        /// </summary>
        public string SelectedLink = "";

        /// <summary>
        /// Название выбранного узла
        /// </summary>
        public string SelectedName;

        /// <summary>
        /// Значение дерева, когда выбран корень (все узлы)
        /// </summary>
        public string LinkState = "";

        /// <param name="row">строка таблицы trees: code, title, dict_code</param>
        public ReportTree(DataRow row)
        {
            m_code = row["code"].ToString();
            m_name = row["title"].ToString();
            m_dictCode = row["dict_code"].ToString();
            SelectedName = m_name;
        }

        public string Code()
        {
            return m_code;
        }

        /// <summary>
        /// Название дерева
        /// </summary>
        public string Name()
        {
            return m_name;
        }

        public string DictCode()
        {
            return m_dictCode;
        }
    }
}
