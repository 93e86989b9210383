// Stand-in for Microsoft SQL Server: a parsed T-SQL statement.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>
    /// Разобранная инструкция T-SQL. Kind: select, insert, update, delete, create, drop, declare,
    /// set, if, block, exec, tran, raiserror, return, nop
    /// </summary>
    public class Stmt
    {
        public string Kind;

        /// <summary>
        /// Имя таблицы, процедуры, переменной
        /// </summary>
        public string Name;

        public Select Query;

        /// <summary>
        /// Имена колонок, переменных, параметров процедуры
        /// </summary>
        public List<string> Names = new List<string>();

        /// <summary>
        /// Выражения: значения SET/UPDATE, аргументы процедуры, начальные значения DECLARE
        /// </summary>
        public List<Node> Exprs = new List<Node>();

        public List<SqlType> Types = new List<SqlType>();
        public List<List<Node>> Rows = new List<List<Node>>();
        public Node Where;
        public List<Stmt> Body = new List<Stmt>();
        public List<Stmt> Else = new List<Stmt>();
    }
}
