// Stand-in for Microsoft SQL Server: a node of a parsed T-SQL expression or FROM source.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// Узел разобранного выражения T-SQL или источника данных FROM.
    /// Kind: lit, var, col, star, call, bin, and, or, not, neg, isnull, in, like, between, exists,
    /// subq, case, cast; источники: table, func, subq
    /// </summary>
    public class Node
    {
        public string Kind;

        /// <summary>
        /// Имя колонки, функции, таблицы, операция
        /// </summary>
        public string Name;

        /// <summary>
        /// Префикс имени колонки (a.link - "a")
        /// </summary>
        public string Qualifier;

        /// <summary>
        /// Псевдоним колонки выборки или источника
        /// </summary>
        public string Alias;

        /// <summary>
        /// Значение литерала; для элемента выборки - имя переменной присваивания
        /// </summary>
        public object Value;

        public bool Negated;
        public List<Node> Args = new List<Node>();
        public SqlType Type;
        public Select Query;

        /// <summary>
        /// Вид соединения источника (inner, left, cross) и его условие
        /// </summary>
        public string Join;
        public Node On;
    }
}
