// Stand-in for Allabex.Reports.ReportVariant: a saved variant (set of parameter values) of a report.
namespace Allabex.Reports
{
    /// <summary>
    /// Вариант отчета (строка таблицы variants настроек)
    /// </summary>
    public class ReportVariant
    {
        private readonly string m_link;
        private readonly string m_name;

        public ReportVariant(string link, string name)
        {
            m_link = link;
            m_name = name;
        }

        /// <summary>
        /// Линк варианта
        /// </summary>
        public string Link()
        {
            return m_link;
        }

        /// <summary>
        /// Название варианта
        /// </summary>
        public string Name()
        {
            return m_name;
        }

        public override string ToString()
        {
            return m_name;
        }
    }
}
