// Stand-in for Microsoft SQL Server: a parsed SELECT query.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// Разобранный запрос SELECT
    /// </summary>
    public class Select
    {
        public bool Distinct;
        public Node Top;

        /// <summary>
        /// Элементы выборки (Alias - имя колонки, Value - переменная присваивания)
        /// </summary>
        public List<Node> Items = new List<Node>();

        /// <summary>
        /// Имя временной таблицы SELECT ... INTO
        /// </summary>
        public string Into;

        public List<Node> From = new List<Node>();
        public Node Where;
        public List<Node> GroupBy = new List<Node>();
        public Node Having;
        public List<Node> OrderBy = new List<Node>();
        public List<bool> OrderDesc = new List<bool>();

        /// <summary>
        /// Следующий запрос UNION и признак UNION ALL
        /// </summary>
        public Select Union;
        public bool UnionAll;
    }
}
