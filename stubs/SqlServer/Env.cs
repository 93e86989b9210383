// Stand-in for Microsoft SQL Server: the rows in scope while an expression is evaluated.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// Текущие строки источников запроса (и внешнего запроса) при вычислении выражения
    /// </summary>
    public class Env
    {
        public List<string> Aliases = new List<string>();
        public List<string> Tables = new List<string>();
        public List<ResultSet> Rels = new List<ResultSet>();
        public List<object[]> Rows = new List<object[]>();
        public Env Outer;

        /// <summary>
        /// Строки группы при вычислении агрегатов
        /// </summary>
        public List<Env> Group;

        public Env(Env outer)
        {
            Outer = outer;
        }

        /// <summary>
        /// Копия с добавленной строкой источника
        /// </summary>
        public Env With(string alias, string table, ResultSet rel, object[] row)
        {
            Env e = new Env(Outer);
            e.Aliases.AddRange(Aliases);
            e.Tables.AddRange(Tables);
            e.Rels.AddRange(Rels);
            e.Rows.AddRange(Rows);
            e.Aliases.Add(alias);
            e.Tables.Add(table);
            e.Rels.Add(rel);
            e.Rows.Add(row);
            return e;
        }

        /// <summary>
        /// Находит колонку: источник и номер; false - нет такой колонки ни здесь, ни во внешних запросах
        /// </summary>
        public bool Find(string qualifier, string name, out Env env, out int source, out int column)
        {
            for (Env e = this; e != null; e = e.Outer)
            {
                for (int i = 0; i < e.Rels.Count; i++)
                {
                    if (qualifier != null && !string.Equals(qualifier, e.Aliases[i], StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(qualifier, e.Tables[i], StringComparison.OrdinalIgnoreCase)) continue;
                    int k = e.Rels[i].IndexOf(name);
                    if (k >= 0)
                    {
                        env = e;
                        source = i;
                        column = k;
                        return true;
                    }
                }
            }
            env = null;
            source = column = -1;
            return false;
        }
    }
}
