// Stand-in for Microsoft SQL Server: one connection's session; runs parsed T-SQL over the in-memory tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Сеанс соединения: временные таблицы, переменные, выполнение инструкций и вычисление выражений.
    /// Результат запроса - список Output: наборы строк (ResultSet) и числа обработанных строк (int)
    /// </summary>
    public class Engine
    {
        #region Поля

        private readonly Database m_db;
        private readonly Dictionary<string, DataTable> m_temp = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        private readonly Stack<Dictionary<string, object[]>> m_scopes = new Stack<Dictionary<string, object[]>>();
        private int m_rowCount;
        private int m_tranCount;
        private int m_identity;
        private bool m_return;

        /// <summary>
        /// Выходные данные текущего запроса
        /// </summary>
        public List<object> Output = new List<object>();

        /// <summary>
        /// Имя входа SQL текущего пользователя
        /// </summary>
        public string UserName { get; set; }

        public Database Store { get { return m_db; } }

        #endregion

        public Engine(Database db)
        {
            m_db = db;
        }

        #region Пакеты и вызовы

        /// <summary>
        /// Сбрасывает состояние сеанса (повторное использование соединения из пула)
        /// </summary>
        public void Reset()
        {
            m_temp.Clear();
            m_tranCount = 0;
        }

        /// <summary>
        /// Выполняет пакет T-SQL
        /// </summary>
        public void ExecuteBatch(string sql)
        {
            // Every batch and call from every session takes the one database lock, so connections
            // run strictly one at a time here, never side by side as on SQL Server.
            lock (m_db.Sync)
            {
                m_scopes.Push(new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase));
                try
                {
                    Run(Parser.ParseBatch(sql));
                }
                finally
                {
                    m_scopes.Pop();
                    m_return = false;
                }
            }
        }

        /// <summary>
        /// Вызывает процедуру (RPC или EXEC)
        /// </summary>
        public void Call(string name, ProcArgs args)
        {
            lock (m_db.Sync)
            {
                string lower = name.ToLowerInvariant();
                int dot = lower.LastIndexOf('.');
                if (dot >= 0) lower = lower.Substring(dot + 1);
                if (lower == "sp_executesql")
                {
                    ExecuteSql(args);
                    return;
                }
                if (lower == "sp_reset_connection")
                {
                    Reset();
                    return;
                }
                Action<Engine, ProcArgs> proc;
                if (!DbObjects.Procedures.TryGetValue(lower, out proc)) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
                m_scopes.Push(new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase));
                try
                {
                    proc(this, args);
                }
                finally
                {
                    m_scopes.Pop();
                }
            }
        }

        private void ExecuteSql(ProcArgs args)
        {
            string text = SqlType.ToText(args.Values.Count > 0 ? args.Values[0] : null);
            if (text == null) return;
            Dictionary<string, object[]> scope = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            string decl = args.Values.Count > 1 ? SqlType.ToText(args.Values[1]) : null;
            if (!string.IsNullOrWhiteSpace(decl))
            {
                Stmt d = Parser.ParseBatch("declare " + decl)[0];
                for (int i = 0; i < d.Names.Count; i++) scope[d.Names[i]] = new object[] { d.Types[i], null };
            }
            for (int i = 2; i < args.Values.Count; i++)
            {
                string name = args.Names[i];
                if (name == null) throw new SqlError(8178, "The parameterized query expects a named parameter.");
                object[] v;
                if (!scope.TryGetValue(name, out v)) scope[name] = v = new object[] { args.Types[i], null };
                SqlType type = (SqlType)v[0];
                // A parameter declared in the definition list but not passed keeps NULL here,
                // where SQL Server raises error 8178 for it.
                v[1] = type != null ? type.Coerce(args.Values[i]) : args.Values[i];
            }
            m_scopes.Push(scope);
            try
            {
                Run(Parser.ParseBatch(text));
            }
            finally
            {
                m_scopes.Pop();
                m_return = false;
            }
        }

        /// <summary>
        /// Выполняет запрос SELECT с переменными (пары имя, значение) и возвращает его набор строк
        /// </summary>
        public ResultSet Query(string sql, params object[] nameValues)
        {
            Dictionary<string, object[]> scope = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                object v = nameValues[i + 1] is DBNull ? null : nameValues[i + 1];
                scope[(string)nameValues[i]] = new object[] { null, v };
            }
            m_scopes.Push(scope);
            try
            {
                return RunSelect(Parser.ParseQuery(sql), null);
            }
            finally
            {
                m_scopes.Pop();
            }
        }

        /// <summary>
        /// Выполняет инструкции T-SQL, изменяющие данные (пары имя, значение - переменные)
        /// </summary>
        public void Execute(string sql, params object[] nameValues)
        {
            Dictionary<string, object[]> scope = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < nameValues.Length; i += 2) scope[(string)nameValues[i]] = new object[] { null, nameValues[i + 1] };
            m_scopes.Push(scope);
            List<object> saved = Output;
            Output = new List<object>();
            try
            {
                Run(Parser.ParseBatch(sql));
            }
            finally
            {
                Output = saved;
                m_scopes.Pop();
            }
        }

        #endregion

        #region Инструкции

        private void Run(List<Stmt> list)
        {
            foreach (Stmt s in list)
            {
                if (m_return) return;
                Run(s);
            }
        }

        private void Run(Stmt s)
        {
            switch (s.Kind)
            {
                case "select":
                {
                    ResultSet rs = RunSelect(s.Query, null);
                    if (rs != null)
                    {
                        if (s.Query.Into != null)
                        {
                            DataTable t = CreateTable(s.Query.Into, rs.Names, rs.Types);
                            foreach (object[] r in rs.Rows) t.Rows.Add(ToDb(r));
                            Output.Add(m_rowCount = rs.Rows.Count);
                        }
                        else
                        {
                            Output.Add(rs);
                        }
                    }
                    break;
                }
                case "insert": RunInsert(s); break;
                case "update": RunUpdate(s); break;
                case "delete": RunDelete(s); break;
                case "create": CreateTable(s.Name, s.Names, s.Types); break;
                case "drop":
                    foreach (string name in s.Names) DropTable(name);
                    break;
                case "declare":
                    for (int i = 0; i < s.Names.Count; i++)
                    {
                        m_scopes.Peek()[s.Names[i]] = new object[] { s.Types[i], s.Exprs[i] == null ? null : s.Types[i].Coerce(Eval(s.Exprs[i], null)) };
                    }
                    break;
                case "set": SetVariable(s.Name, Eval(s.Exprs[0], null)); break;
                case "if":
                    Run(Truth(Eval(s.Exprs[0], null)) ? s.Body : s.Else);
                    break;
                case "while":
                    while (!m_return && Truth(Eval(s.Exprs[0], null))) Run(s.Body);
                    break;
                case "block":
                    if (s.Name != "try")
                    {
                        Run(s.Body);
                        break;
                    }
                    try
                    {
                        Run(s.Body);
                    }
                    catch (SqlError)
                    {
                        Run(s.Else);
                    }
                    break;
                case "exec": RunExec(s); break;
                // Transaction statements only move the counter: a rollback sets it to zero without
                // undoing any change, and a commit at count zero stays at zero, where SQL Server
                // raises error 3902.
                case "tran":
                    if (s.Name == null) m_tranCount++;
                    else if (s.Name == "commit") m_tranCount = Math.Max(0, m_tranCount - 1);
                    else m_tranCount = 0;
                    break;
                case "raiserror":
                {
                    List<object> a = s.Exprs.Select(e => Eval(e, null)).ToList();
                    string msg = FormatMessage(SqlType.ToText(a[0]), a.Skip(3).ToList());
                    int severity = a.Count > 1 ? (int)SqlType.ToClr(a[1], typeof(int)) : 16;
                    // Messages of severity 10 or below are dropped rather than sent to the client.
                    // The error number is always 50000, even when a message id is given.
                    // Severities above 18 are lowered to 18. Flags and widths in %d or %s are
                    // matched but not applied.
                    if (severity > 10) throw new SqlError(50000, msg, (byte)Math.Min(severity, 18));
                    break;
                }
                case "return": m_return = true; break;
            }
        }

        private static string FormatMessage(string format, List<object> args)
        {
            int k = 0;
            return Regex.Replace(format ?? "", "%[-+ 0#]*[0-9]*[sdiu]", m => k < args.Count ? SqlType.ToText(args[k++]) : "");
        }

        private void RunExec(Stmt s)
        {
            if (s.Name == null)
            {
                // EXEC (@sql): динамический запрос в своей области переменных, его наборы строк уходят клиенту
                string text = SqlType.ToText(Eval(s.Exprs[0], null));
                m_scopes.Push(new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase));
                try
                {
                    Run(Parser.ParseBatch(text ?? ""));
                }
                finally
                {
                    m_scopes.Pop();
                    m_return = false;
                }
                return;
            }
            ProcArgs args = new ProcArgs();
            for (int i = 0; i < s.Exprs.Count; i++)
            {
                Node e = s.Exprs[i];
                if (e.Kind == "default") continue;
                SqlType type = null;
                if (e.Kind == "var")
                {
                    object[] v = FindVariable(e.Name);
                    if (v != null) type = (SqlType)v[0];
                }
                args.Add(s.Names[i], Eval(e, null), type);
            }
            Call(s.Name, args);
        }

        private void RunInsert(Stmt s)
        {
            DataTable table = WritableTable(s.Name);
            List<DataColumn> cols = new List<DataColumn>();
            if (s.Names.Count == 0)
            {
                foreach (DataColumn c in table.Columns) if (!c.AutoIncrement) cols.Add(c);
            }
            else
            {
                foreach (string n in s.Names) cols.Add(Column(table, n));
            }
            List<object[]> rows = new List<object[]>();
            if (s.Query != null)
            {
                rows = RunSelect(s.Query, null).Rows;
            }
            else if (s.Body.Count > 0)
            {
                List<object> saved = Output;
                Output = new List<object>();
                try
                {
                    Run(s.Body[0]);
                    foreach (object o in Output) if (o is ResultSet) rows.AddRange(((ResultSet)o).Rows);
                }
                finally
                {
                    Output = saved;
                }
            }
            else
            {
                foreach (List<Node> r in s.Rows) rows.Add(r.Select(e => Eval(e, null)).ToArray());
            }
            foreach (object[] values in rows)
            {
                // A row with fewer values than columns also gets error 110 here; SQL Server
                // reports that case as error 109.
                if (values.Length != cols.Count) throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
                DataRow row = table.NewRow();
                for (int i = 0; i < cols.Count; i++) row[cols[i]] = ToDb(SqlType.Of(cols[i]).Coerce(values[i]));
                table.Rows.Add(row);
                foreach (DataColumn c in table.Columns) if (c.AutoIncrement) m_identity = Convert.ToInt32(row[c]);
            }
            Output.Add(m_rowCount = rows.Count);
        }

        private void RunUpdate(Stmt s)
        {
            DataTable table = WritableTable(s.Name);
            List<KeyValuePair<DataRow, Env>> matched = MatchingRows(s, table);
            foreach (KeyValuePair<DataRow, Env> m in matched)
            {
                List<object> values = s.Exprs.Select(e => Eval(e, m.Value)).ToList();
                for (int k = 0; k < s.Names.Count; k++)
                {
                    if (s.Names[k].StartsWith("@")) SetVariable(s.Names[k], values[k]);
                    else
                    {
                        DataColumn c = Column(table, s.Names[k]);
                        m.Key[c] = ToDb(SqlType.Of(c).Coerce(values[k]));
                    }
                }
            }
            Output.Add(m_rowCount = matched.Count);
        }

        private void RunDelete(Stmt s)
        {
            DataTable table = WritableTable(s.Name);
            List<KeyValuePair<DataRow, Env>> matched = MatchingRows(s, table);
            foreach (KeyValuePair<DataRow, Env> m in matched) table.Rows.Remove(m.Key);
            Output.Add(m_rowCount = matched.Count);
        }

        /// <summary>
        /// Живые строки таблицы, удовлетворяющие WHERE оператора, с окружением каждой (по снимку до изменений)
        /// </summary>
        private List<KeyValuePair<DataRow, Env>> MatchingRows(Stmt s, DataTable table)
        {
            ResultSet rel = ResultSet.FromTable(table);
            List<DataRow> live = table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).ToList();
            List<KeyValuePair<DataRow, Env>> matched = new List<KeyValuePair<DataRow, Env>>();
            for (int i = 0; i < live.Count; i++)
            {
                Env env = new Env(null).With(s.Name, s.Name, rel, rel.Rows[i]);
                if (s.Where == null || Truth(Eval(s.Where, env))) matched.Add(new KeyValuePair<DataRow, Env>(live[i], env));
            }
            return matched;
        }

        private DataTable CreateTable(string name, List<string> names, List<SqlType> types)
        {
            if (TableExists(name)) throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            DataTable t = new DataTable(name);
            for (int i = 0; i < names.Count; i++)
            {
                if (t.Columns.Contains(names[i])) throw new SqlError(2705, "Column names in each table must be unique. Column name '" + names[i] + "' is specified more than once.");
                DataColumn c = t.Columns.Add(string.IsNullOrEmpty(names[i]) ? "Column" + (i + 1) : names[i], types[i].ClrType);
                c.ExtendedProperties["type"] = types[i];
            }
            // Names starting with ## also go into this session's own list, so global temp tables
            // are not visible to other sessions as they are on SQL Server.
            if (name.StartsWith("#")) m_temp[name] = t;
            else m_db.Data.Tables.Add(t);
            return t;
        }

        private void DropTable(string name)
        {
            if (name.StartsWith("#") && m_temp.Remove(name)) return;
            DataTable t = name.StartsWith("#") ? null : m_db.Table(name);
            if (t == null) throw new SqlError(3701, "Cannot drop the table '" + name + "', because it does not exist or you do not have permission.");
            m_db.Data.Tables.Remove(t);
        }

        private bool TableExists(string name)
        {
            return name.StartsWith("#") ? m_temp.ContainsKey(name) : m_db.Table(name) != null;
        }

        /// <summary>
        /// Таблица данных (временная или базы) для изменения
        /// </summary>
        public DataTable WritableTable(string name)
        {
            DataTable t;
            if (name.StartsWith("#")) m_temp.TryGetValue(name, out t);
            else t = m_db.Table(name);
            if (t == null) throw new SqlError(208, "Invalid object name '" + name + "'.");
            return t;
        }

        private static DataColumn Column(DataTable table, string name)
        {
            DataColumn c = table.Columns[name];
            if (c == null) throw new SqlError(207, "Invalid column name '" + name + "'.");
            return c;
        }

        private static object ToDb(object value)
        {
            return value ?? DBNull.Value;
        }

        private static object[] ToDb(object[] values)
        {
            return values.Select(ToDb).ToArray();
        }

        #endregion

        #region Переменные

        private object[] FindVariable(string name)
        {
            object[] v;
            return m_scopes.Count > 0 && m_scopes.Peek().TryGetValue(name, out v) ? v : null;
        }

        private void SetVariable(string name, object value)
        {
            object[] v = FindVariable(name);
            if (v == null) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
            v[1] = v[0] == null ? value : ((SqlType)v[0]).Coerce(value);
        }

        private object GetVariable(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "@@rowcount": return m_rowCount;
                case "@@trancount": return m_tranCount;
                // @@ERROR is always 0 here, where SQL Server gives the number of the last
                // statement's error.
                case "@@error": return 0;
                case "@@identity": return m_identity;
                // @@SPID and @@VERSION return fixed values for every session.
                case "@@spid": return 51;
                case "@@version": return "Microsoft SQL Server (stand-in)";
            }
            object[] v = FindVariable(name);
            if (v == null) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
            return v[1];
        }

        #endregion

        #region SELECT

        /// <summary>
        /// Выполняет запрос; null - запрос только присваивал переменные
        /// </summary>
        public ResultSet RunSelect(Select q, Env outer)
        {
            // Источники: декартово произведение со связями JOIN
            List<Env> envs = new List<Env> { new Env(outer) };
            Env shape = new Env(outer);
            foreach (Node src in q.From)
            {
                ResultSet rel = Source(src, outer);
                string alias = src.Alias ?? src.Name;
                object[] nulls = new object[rel.Names.Count];
                List<Env> next = new List<Env>();
                foreach (Env e in envs)
                {
                    bool matched = false;
                    foreach (object[] row in rel.Rows)
                    {
                        Env joined = e.With(alias, src.Name, rel, row);
                        if (src.On != null && !Truth(Eval(src.On, joined))) continue;
                        next.Add(joined);
                        matched = true;
                    }
                    // Only a left join keeps outer rows with no match; any other join kind drops
                    // them as an inner join does, so right and full joins do not keep unmatched
                    // right-side rows as on SQL Server.
                    if (!matched && src.Join == "left") next.Add(e.With(alias, src.Name, rel, nulls));
                }
                envs = next;
                shape = shape.With(alias, src.Name, rel, nulls);
            }
            if (q.Where != null) envs = envs.Where(e => Truth(Eval(q.Where, e))).ToList();

            // Элементы выборки (звёздочки раскрываются по колонкам источников)
            List<Node> items = new List<Node>();
            foreach (Node item in q.Items)
            {
                if (item.Kind != "star")
                {
                    items.Add(item);
                    continue;
                }
                for (int i = 0; i < shape.Rels.Count; i++)
                {
                    if (item.Qualifier != null && !string.Equals(item.Qualifier, shape.Aliases[i], StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(item.Qualifier, shape.Tables[i], StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string n in shape.Rels[i].Names)
                    {
                        items.Add(new Node { Kind = "item", Alias = n, Args = { new Node { Kind = "col", Name = n, Qualifier = shape.Aliases[i] } } });
                    }
                }
            }

            // Группировка
            bool aggregate = q.GroupBy.Count > 0 || q.Having != null || items.Any(i => HasAggregate(i.Args[0]));
            if (aggregate)
            {
                Dictionary<string, Env> groups = new Dictionary<string, Env>();
                List<Env> order = new List<Env>();
                foreach (Env e in envs)
                {
                    string key = string.Join("\u0001", q.GroupBy.Select(gb => KeyText(Eval(gb, e))));
                    Env g;
                    if (!groups.TryGetValue(key, out g))
                    {
                        g = e.With(null, null, new ResultSet(), new object[0]);
                        g.Group = new List<Env>();
                        groups[key] = g;
                        order.Add(g);
                    }
                    g.Group.Add(e);
                }
                if (order.Count == 0 && q.GroupBy.Count == 0)
                {
                    Env g = new Env(outer) { Group = new List<Env>() };
                    order.Add(g);
                }
                envs = order;
                if (q.Having != null) envs = envs.Where(e => Truth(Eval(q.Having, e))).ToList();
            }

            // Присваивание переменным
            if (items.Count > 0 && items.All(i => i.Kind == "assign"))
            {
                if (q.OrderBy.Count > 0)
                {
                    List<object[]> k = envs.Select(e => q.OrderBy.Select(o => Eval(o, e)).ToArray()).ToList();
                    envs = SortOrder(k, q.OrderDesc).Select(j => envs[j]).ToList();
                }
                if (q.Top != null) envs = envs.Take((int)SqlType.ToClr(Eval(q.Top, null), typeof(int))).ToList();
                foreach (Env e in envs)
                {
                    foreach (Node i in items) SetVariable((string)i.Value, Eval(i.Args[0], e));
                }
                m_rowCount = envs.Count;
                return null;
            }

            ResultSet rs = new ResultSet();
            foreach (Node i in items) rs.AddColumn(i.Alias ?? (i.Args[0].Kind == "col" ? i.Args[0].Name : ""), null);
            List<object[]> keys = new List<object[]>();
            foreach (Env e in envs)
            {
                object[] row = items.Select(i => Eval(i.Args[0], e)).ToArray();
                rs.Rows.Add(row);
                if (q.OrderBy.Count > 0) keys.Add(q.OrderBy.Select(o => OrderKey(o, e, rs, row)).ToArray());
            }
            if (q.OrderBy.Count > 0)
            {
                rs.Rows = SortOrder(keys, q.OrderDesc).Select(k => rs.Rows[k]).ToList();
            }
            if (q.Distinct)
            {
                HashSet<string> seen = new HashSet<string>();
                rs.Rows = rs.Rows.Where(r => seen.Add(string.Join("\u0001", r.Select(KeyText)))).ToList();
            }
            if (q.Top != null)
            {
                int top = (int)SqlType.ToClr(Eval(q.Top, null), typeof(int));
                if (rs.Rows.Count > top) rs.Rows = rs.Rows.Take(top).ToList();
            }
            for (int c = 0; c < items.Count; c++) rs.Types[c] = ColumnType(items[c].Args[0], shape, rs, c);
            if (q.Union != null)
            {
                ResultSet next = RunSelect(q.Union, outer);
                rs.Rows.AddRange(next.Rows);
                if (!q.UnionAll)
                {
                    HashSet<string> seen = new HashSet<string>();
                    rs.Rows = rs.Rows.Where(r => seen.Add(string.Join("\u0001", r.Select(KeyText)))).ToList();
                }
            }
            m_rowCount = rs.Rows.Count;
            return rs;
        }

        /// <summary>
        /// Порядок строк по ключам сортировки (устойчивый)
        /// </summary>
        private static List<int> SortOrder(List<object[]> keys, List<bool> desc)
        {
            List<int> idx = Enumerable.Range(0, keys.Count).ToList();
            idx.Sort((a, b) =>
            {
                for (int k = 0; k < desc.Count; k++)
                {
                    int c = CompareForSort(keys[a][k], keys[b][k]);
                    if (c != 0) return desc[k] ? -c : c;
                }
                return a.CompareTo(b);
            });
            return idx;
        }

        private object OrderKey(Node o, Env e, ResultSet rs, object[] row)
        {
            if (o.Kind == "lit" && o.Value is int) return row[(int)o.Value - 1];
            if (o.Kind == "col" && o.Qualifier == null)
            {
                int k = rs.IndexOf(o.Name);
                if (k >= 0) return row[k];
            }
            return Eval(o, e);
        }

        private static string KeyText(object v)
        {
            return v == null ? "\u0002" : (v is string ? ((string)v).TrimEnd().ToUpperInvariant() : SqlType.ToText(v));
        }

        private static int CompareForSort(object a, object b)
        {
            if (a == null) return b == null ? 0 : -1;
            if (b == null) return 1;
            return Compare(a, b).Value;
        }

        private SqlType ColumnType(Node e, Env shape, ResultSet rs, int column)
        {
            if (e.Kind == "cast") return e.Type;
            if (e.Kind == "col")
            {
                Env env;
                int s, k;
                if (shape.Find(e.Qualifier, e.Name, out env, out s, out k) && env.Rels[s].Types[k] != null) return env.Rels[s].Types[k];
            }
            if (e.Kind == "var")
            {
                object[] v = FindVariable(e.Name);
                if (v != null && v[0] != null) return (SqlType)v[0];
            }
            Type type = null;
            int size = 1, scale = 0;
            foreach (object[] r in rs.Rows)
            {
                object v = r[column];
                if (v == null) continue;
                if (type == null) type = v.GetType();
                if (v is string) size = Math.Max(size, ((string)v).Length);
                if (v is byte[]) size = Math.Max(size, ((byte[])v).Length);
                if (v is decimal) scale = Math.Max(scale, (decimal.GetBits((decimal)v)[3] >> 16) & 0xFF);
            }
            // A column with no non-null values is reported as int. A decimal column is reported as
            // precision 38 with the largest scale seen, at most 10. SQL Server derives both from
            // the expression, not from the rows.
            if (type == null) return SqlType.Parse("int", 0, 0, 0);
            if (type == typeof(decimal)) return SqlType.Parse("decimal", 38, Math.Min(scale, 10), 0);
            return SqlType.OfClr(type, size);
        }

        private ResultSet Source(Node src, Env outer)
        {
            if (src.Kind == "subq") return RunSelect(src.Query, outer);
            if (src.Kind == "func")
            {
                Func<Engine, List<object>, ResultSet> f;
                if (!DbObjects.TableFunctions.TryGetValue(src.Name.ToLowerInvariant(), out f)) throw new SqlError(208, "Invalid object name '" + src.Name + "'.");
                return f(this, src.Args.Select(a => Eval(a, outer)).ToList());
            }
            DataTable t;
            if (src.Name.StartsWith("#"))
            {
                if (m_temp.TryGetValue(src.Name, out t)) return ResultSet.FromTable(t);
            }
            else
            {
                t = m_db.Table(src.Name);
                if (t != null) return ResultSet.FromTable(t);
                string view = m_db.ViewSql(src.Name);
                if (view != null) return RunSelect(Parser.ParseQuery(view), null);
            }
            throw new SqlError(208, "Invalid object name '" + src.Name + "'.");
        }

        #endregion

        #region Выражения

        private static readonly HashSet<string> s_aggregates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "count", "sum", "min", "max", "avg" };

        private static bool HasAggregate(Node e)
        {
            if (e == null || e.Kind == "subq" || e.Kind == "exists") return false;
            if (e.Kind == "call" && s_aggregates.Contains(e.Name)) return true;
            return e.Args.Any(HasAggregate) || HasAggregate(e.On);
        }

        /// <summary>
        /// Истинно ли значение условия (NULL - ложь)
        /// </summary>
        public static bool Truth(object v)
        {
            return v is bool && (bool)v;
        }

        /// <summary>
        /// Вычисляет выражение для строк env (null - без строк)
        /// </summary>
        public object Eval(Node e, Env env)
        {
            switch (e.Kind)
            {
                case "lit": return e.Value;
                case "var": return GetVariable(e.Name);
                case "col":
                {
                    Env found;
                    int s, k;
                    if (env == null || !env.Find(e.Qualifier, e.Name, out found, out s, out k))
                    {
                        throw new SqlError(207, "Invalid column name '" + (e.Qualifier == null ? "" : e.Qualifier + ".") + e.Name + "'.");
                    }
                    return found.Rows[s][k];
                }
                case "and":
                {
                    object a = Eval(e.Args[0], env);
                    if (a is bool && !(bool)a) return false;
                    object b = Eval(e.Args[1], env);
                    if (b is bool && !(bool)b) return false;
                    return a == null || b == null ? (object)null : true;
                }
                case "or":
                {
                    object a = Eval(e.Args[0], env);
                    if (Truth(a)) return true;
                    object b = Eval(e.Args[1], env);
                    if (Truth(b)) return true;
                    return a == null || b == null ? (object)null : false;
                }
                case "not":
                {
                    object a = Eval(e.Args[0], env);
                    return a == null ? (object)null : !(bool)a;
                }
                case "neg": return Arith("-", 0, Eval(e.Args[0], env));
                case "bnot":
                {
                    object a = Eval(e.Args[0], env);
                    return a == null ? null : (object)~(int)SqlType.ToClr(a, typeof(int));
                }
                case "bin": return Binary(e.Name, Eval(e.Args[0], env), Eval(e.Args[1], env));
                case "isnull": return (Eval(e.Args[0], env) == null) != e.Negated;
                case "in":
                {
                    object a = Eval(e.Args[0], env);
                    if (a == null) return null;
                    IEnumerable<object> set = e.Query != null
                        ? RunSelect(e.Query, env).Rows.Select(r => r[0])
                        : e.Args.Skip(1).Select(x => Eval(x, env));
                    bool unknown = false;
                    foreach (object v in set)
                    {
                        int? c = Compare(a, v);
                        if (c == null) unknown = true;
                        else if (c == 0) return !e.Negated;
                    }
                    return unknown ? (object)null : e.Negated;
                }
                case "like":
                {
                    object a = Eval(e.Args[0], env), p = Eval(e.Args[1], env);
                    if (a == null || p == null) return null;
                    return Like(SqlType.ToText(a), SqlType.ToText(p)) != e.Negated;
                }
                case "between":
                {
                    object a = Eval(e.Args[0], env), lo = Eval(e.Args[1], env), hi = Eval(e.Args[2], env);
                    int? c1 = Compare(a, lo), c2 = Compare(a, hi);
                    if (c1 == null || c2 == null) return null;
                    return (c1 >= 0 && c2 <= 0) != e.Negated;
                }
                case "exists": return RunSelect(e.Query, env).Rows.Count > 0;
                case "subq":
                {
                    ResultSet rs = RunSelect(e.Query, env);
                    if (rs.Rows.Count > 1) throw new SqlError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                    return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
                }
                case "case":
                {
                    object operand = e.Args[0] == null ? null : Eval(e.Args[0], env);
                    for (int i = 1; i + 1 < e.Args.Count; i += 2)
                    {
                        bool hit = e.Args[0] == null ? Truth(Eval(e.Args[i], env)) : Compare(operand, Eval(e.Args[i], env)) == 0;
                        if (hit) return Eval(e.Args[i + 1], env);
                    }
                    return e.On == null ? null : Eval(e.On, env);
                }
                case "cast": return Cast(e, env);
                case "call": return Call(e, env);
                case "star": return 1;
            }
            throw new SqlError(102, "Incorrect syntax near '" + e.Kind + "'.");
        }

        private object Cast(Node e, Env env)
        {
            object v = Eval(e.Args[0], env);
            int style = e.Args.Count > 1 ? (int)SqlType.ToClr(Eval(e.Args[1], env), typeof(int)) : 0;
            if (v is DateTime && e.Type.ClrType == typeof(string) && style != 0)
            {
                DateTime d = (DateTime)v;
                // Styles other than 104, 112, 103 and 108 all give yyyy-MM-dd HH:mm:ss, which SQL
                // Server gives only for styles 20 and 120.
                string f = style == 104 ? "dd.MM.yyyy" : style == 112 ? "yyyyMMdd" : style == 103 ? "dd/MM/yyyy" : style == 108 ? "HH:mm:ss" : "yyyy-MM-dd HH:mm:ss";
                v = d.ToString(f, CultureInfo.InvariantCulture);
            }
            else if (v is string && e.Type.ClrType == typeof(DateTime) && (style == 104 || style == 103))
            {
                v = DateTime.ParseExact(((string)v).Trim(), new[] { "dd.MM.yyyy", "dd/MM/yyyy", "dd.MM.yyyy HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            return e.Type.Coerce(v);
        }

        private object Call(Node e, Env env)
        {
            string name = e.Name.ToLowerInvariant();
            if (s_aggregates.Contains(name)) return Aggregate(name, e, env);
            bool datePart = (name == "dateadd" || name == "datediff" || name == "datepart") && e.Args.Count > 0 && e.Args[0].Kind == "col";
            List<object> a = e.Args.Select((x, i) => datePart && i == 0 ? x.Name : Eval(x, env)).ToList();
            switch (name)
            {
                // The result keeps the type of whichever value is returned, where SQL Server
                // converts the replacement to the type of the first argument.
                case "isnull": return a[0] ?? a[1];
                case "coalesce": return a.FirstOrDefault(x => x != null);
                case "nullif": return Compare(a[0], a[1]) == 0 ? null : a[0];
                case "iif": return Truth(a[0]) ? a[1] : a[2];
                case "len": return a[0] == null ? null : (object)SqlType.ToText(a[0]).TrimEnd().Length;
                // For a string this is the character count; SQL Server counts bytes, which for
                // nvarchar is twice as many.
                case "datalength": return a[0] == null ? null : (object)(a[0] is byte[] ? ((byte[])a[0]).Length : SqlType.ToText(a[0]).Length);
                case "ltrim": return a[0] == null ? null : SqlType.ToText(a[0]).TrimStart();
                case "rtrim": return a[0] == null ? null : SqlType.ToText(a[0]).TrimEnd();
                case "trim": return a[0] == null ? null : SqlType.ToText(a[0]).Trim();
                case "upper": return a[0] == null ? null : SqlType.ToText(a[0]).ToUpperInvariant();
                case "lower": return a[0] == null ? null : SqlType.ToText(a[0]).ToLowerInvariant();
                case "reverse": return a[0] == null ? null : new string(SqlType.ToText(a[0]).Reverse().ToArray());
                case "char":
                // Codes above 255 give the Unicode character here, where SQL Server's CHAR returns
                // NULL for them.
                case "nchar": return a[0] == null ? null : ((char)Int(a[0])).ToString();
                case "ascii":
                case "unicode": return a[0] == null || SqlType.ToText(a[0]).Length == 0 ? null : (object)(int)SqlType.ToText(a[0])[0];
                case "space": return new string(' ', Int(a[0]));
                case "replicate": return a[0] == null ? null : string.Concat(Enumerable.Repeat(SqlType.ToText(a[0]), Int(a[1])));
                case "substring":
                {
                    if (a[0] == null) return null;
                    string s = SqlType.ToText(a[0]);
                    int start = Int(a[1]) - 1, len = Int(a[2]);
                    if (start < 0) { len += start; start = 0; }
                    if (start >= s.Length || len <= 0) return "";
                    return s.Substring(start, Math.Min(len, s.Length - start));
                }
                case "left":
                {
                    if (a[0] == null) return null;
                    string s = SqlType.ToText(a[0]);
                    return s.Substring(0, Math.Min(Int(a[1]), s.Length));
                }
                case "right":
                {
                    if (a[0] == null) return null;
                    string s = SqlType.ToText(a[0]);
                    int n = Math.Min(Int(a[1]), s.Length);
                    return s.Substring(s.Length - n);
                }
                case "replace":
                    if (a[0] == null || a[1] == null || a[2] == null) return null;
                    // An empty search string matches at every position, so REPLACE('abc', '', 'x')
                    // gives 'xaxbxcx' here; SQL Server returns the input unchanged.
                    return Regex.Replace(SqlType.ToText(a[0]), Regex.Escape(SqlType.ToText(a[1])), SqlType.ToText(a[2]).Replace("$", "$$"), RegexOptions.IgnoreCase);
                case "charindex":
                {
                    if (a[0] == null || a[1] == null) return null;
                    int from = a.Count > 2 ? Math.Max(Int(a[2]) - 1, 0) : 0;
                    string s = SqlType.ToText(a[1]);
                    return from > s.Length ? 0 : s.IndexOf(SqlType.ToText(a[0]), from, StringComparison.OrdinalIgnoreCase) + 1;
                }
                case "concat": return string.Concat(a.Select(x => SqlType.ToText(x) ?? ""));
                // The decimal-places argument is ignored. A number wider than the length is not
                // replaced by asterisks as SQL Server's STR does, so STR(1234, 3) gives "1234"
                // here rather than "***".
                case "str": return a[0] == null ? null : Convert.ToDecimal(a[0]).ToString("0", CultureInfo.InvariantCulture).PadLeft(a.Count > 1 ? Int(a[1]) : 10);
                case "abs": return a[0] == null ? null : Arith("*", a[0], Compare(a[0], 0) < 0 ? -1 : 1);
                case "round":
                    if (a[0] == null) return null;
                    // Integer input is returned unchanged whatever the length, so ROUND(155, -1)
                    // gives 155 here against 160 on SQL Server. A negative length on a decimal or
                    // float throws from Math.Round, and the third argument is ignored.
                    if (a[0] is double) return Math.Round((double)a[0], Int(a[1]), MidpointRounding.AwayFromZero);
                    if (a[0] is decimal) return Math.Round((decimal)a[0], Int(a[1]), MidpointRounding.AwayFromZero);
                    return a[0];
                case "floor": return a[0] == null ? null : (object)Math.Floor(Convert.ToDecimal(a[0]));
                case "ceiling": return a[0] == null ? null : (object)Math.Ceiling(Convert.ToDecimal(a[0]));
                case "getdate":
                case "current_timestamp":
                case "sysdatetime": return DateTime.Now;
                case "datepart":
                {
                    if (a[1] == null) return null;
                    DateTime d = Date(a[1]);
                    string part = SqlType.ToText(a[0]).ToLowerInvariant();
                    // Part names are matched mostly by first letter, so ms and millisecond give
                    // the month, and wk, week, dy and dayofyear give the day of the month. dw
                    // counts Sunday as 1, as SQL Server does only with DATEFIRST 7.
                    return part.StartsWith("y") ? d.Year : part.StartsWith("q") ? (d.Month + 2) / 3 : part == "mi" || part == "n" || part == "minute" ? d.Minute
                        : part.StartsWith("m") ? d.Month : part.StartsWith("h") ? d.Hour : part.StartsWith("s") ? d.Second : part == "dw" || part == "weekday" ? (int)d.DayOfWeek + 1 : d.Day;
                }
                case "year": return a[0] == null ? null : (object)Date(a[0]).Year;
                case "month": return a[0] == null ? null : (object)Date(a[0]).Month;
                case "day": return a[0] == null ? null : (object)Date(a[0]).Day;
                case "dateadd":
                {
                    if (a[2] == null) return null;
                    string part = SqlType.ToText(a[0]);
                    DateTime d = Date(a[2]);
                    int n = Int(a[1]);
                    switch (part.ToLowerInvariant())
                    {
                        case "year": case "yy": case "yyyy": return d.AddYears(n);
                        case "month": case "mm": case "m": return d.AddMonths(n);
                        case "hour": case "hh": return d.AddHours(n);
                        case "minute": case "mi": case "n": return d.AddMinutes(n);
                        case "second": case "ss": case "s": return d.AddSeconds(n);
                        // Week, quarter and any other unlisted part add days here, so
                        // DATEADD(week, 1, d) moves one day rather than seven.
                        default: return d.AddDays(n);
                    }
                }
                case "datediff":
                {
                    if (a[1] == null || a[2] == null) return null;
                    string part = SqlType.ToText(a[0]).ToLowerInvariant();
                    DateTime d1 = Date(a[1]), d2 = Date(a[2]);
                    if (part.StartsWith("y")) return d2.Year - d1.Year;
                    if (part.StartsWith("m") && part != "mi") return (d2.Year - d1.Year) * 12 + d2.Month - d1.Month;
                    // Any part other than year and month is counted in whole days, so
                    // DATEDIFF(hour, '09:00', '17:00') on one day gives 0 here, not 8, and ms,
                    // which starts with m, counts months.
                    return (int)(d2.Date - d1.Date).TotalDays;
                }
                case "isnumeric":
                {
                    decimal d;
                    return a[0] != null && decimal.TryParse(SqlType.ToText(a[0]), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? 1 : 0;
                }
                // NEWID returns an uppercase string rather than a uniqueidentifier value.
                case "newid": return Guid.NewGuid().ToString().ToUpperInvariant();
                case "object_id":
                {
                    string n = SqlType.ToText(a[0]) ?? "";
                    n = n.Substring(n.LastIndexOf('.') + 1).Trim('[', ']');
                    // The optional object-type argument is ignored. The id comes from the name's
                    // hash rather than a catalog, so it is stable only within one process, and two
                    // names may share one.
                    if (!TableExists(n) && m_db.ViewSql(n) == null && !DbObjects.Procedures.ContainsKey(n.ToLowerInvariant())) return null;
                    return Math.Abs(n.ToLowerInvariant().GetHashCode() % 1000000) + 1;
                }
                case "db_name": return "SmartBudget";
                case "user_name":
                case "suser_sname":
                case "suser_name":
                case "system_user":
                // All of these return the login, while on SQL Server USER_NAME and CURRENT_USER
                // give the database user name instead.
                case "current_user": return UserName;
                // SCOPE_IDENTITY returns the last identity of any insert in the session, nested
                // calls included, and 0 before any insert. SQL Server limits it to the current
                // scope and returns NULL before any insert.
                case "scope_identity": return m_identity;
            }
            Func<Engine, List<object>, object> f;
            if (DbObjects.ScalarFunctions.TryGetValue(name, out f)) return f(this, a);
            throw new SqlError(195, "'" + e.Name + "' is not a recognized built-in function name.", 15);
        }

        private object Aggregate(string name, Node e, Env env)
        {
            List<Env> group = env != null && env.Group != null ? env.Group : new List<Env> { env };
            if (e.Args.Count == 1 && e.Args[0].Kind == "star") return group.Count;
            List<object> values = group.Select(g => Eval(e.Args[0], g)).Where(v => v != null).ToList();
            if (e.Negated) values = values.GroupBy(KeyText).Select(g => g.First()).ToList();
            if (name == "count") return values.Count;
            if (values.Count == 0) return null;
            switch (name)
            {
                case "min": return values.Aggregate((x, y) => Compare(x, y) <= 0 ? x : y);
                case "max": return values.Aggregate((x, y) => Compare(x, y) >= 0 ? x : y);
                case "sum": return values.Aggregate((x, y) => Arith("+", x, y));
                default:
                {
                    object sum = values.Aggregate((x, y) => Arith("+", x, y));
                    // The average of integers is computed in decimal, so AVG over 1 and 2 gives
                    // 1.5 here, where SQL Server keeps the integer type and gives 1.
                    return Arith("/", sum is int || sum is long ? (object)Convert.ToDecimal(sum) : sum, values.Count);
                }
            }
        }

        private static int Int(object v)
        {
            return (int)SqlType.ToClr(v, typeof(int));
        }

        private static DateTime Date(object v)
        {
            return (DateTime)SqlType.ToClr(v, typeof(DateTime));
        }

        private static bool Like(string value, string pattern)
        {
            StringBuilder re = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') re.Append(".*");
                else if (c == '_') re.Append('.');
                else if (c == '[')
                {
                    int end = pattern.IndexOf(']', i + 1);
                    if (end < 0) { re.Append("\\["); continue; }
                    string set = pattern.Substring(i + 1, end - i - 1);
                    re.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
                    i = end;
                }
                else re.Append(Regex.Escape(c.ToString()));
            }
            re.Append("$");
            return Regex.IsMatch(value.TrimEnd(), re.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline) ||
                   Regex.IsMatch(value, re.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static object Binary(string op, object a, object b)
        {
            switch (op)
            {
                case "=":
                case "<>":
                case "!=":
                case "<":
                case ">":
                case "<=":
                case ">=":
                case "!<":
                case "!>":
                {
                    int? c = Compare(a, b);
                    if (c == null) return null;
                    switch (op)
                    {
                        case "=": return c == 0;
                        case "<": return c < 0;
                        case ">": return c > 0;
                        case "<=":
                        case "!>": return c <= 0;
                        case ">=":
                        case "!<": return c >= 0;
                        default: return c != 0;
                    }
                }
            }
            return Arith(op, a, b);
        }

        /// <summary>
        /// Сравнение по правилам T-SQL (строки без учёта регистра и хвостовых пробелов); null - NULL
        /// </summary>
        public static int? Compare(object a, object b)
        {
            if (a == null || b == null) return null;
            if (a is string && b is string)
            {
                return string.Compare(((string)a).TrimEnd(), ((string)b).TrimEnd(), StringComparison.OrdinalIgnoreCase) < 0
                    ? -1 : string.Compare(((string)a).TrimEnd(), ((string)b).TrimEnd(), StringComparison.OrdinalIgnoreCase) > 0 ? 1 : 0;
            }
            if (a is DateTime || b is DateTime) return Date(a).CompareTo(Date(b));
            if (a is byte[] || b is byte[]) return SqlType.ToText(a).CompareTo(SqlType.ToText(b));
            if (a is double || b is double || a is float || b is float)
            {
                return ((double)SqlType.ToClr(a, typeof(double))).CompareTo((double)SqlType.ToClr(b, typeof(double)));
            }
            return ((decimal)SqlType.ToClr(a, typeof(decimal))).CompareTo((decimal)SqlType.ToClr(b, typeof(decimal)));
        }

        private static object Arith(string op, object a, object b)
        {
            if (a == null || b == null) return null;
            if (op == "+" && (a is string || b is string) && !(IsNumber(a) || IsNumber(b))) return SqlType.ToText(a) + SqlType.ToText(b);
            if (a is DateTime && op == "+") return ((DateTime)a).AddDays(Convert.ToDouble(b));
            // Subtracting two datetimes gives the difference in days as a double, where SQL Server
            // returns a datetime.
            if (a is DateTime && op == "-") return b is DateTime ? (object)((DateTime)a - (DateTime)b).TotalDays : ((DateTime)a).AddDays(-Convert.ToDouble(b));
            if (a is bool) a = (bool)a ? 1 : 0;
            if (b is bool) b = (bool)b ? 1 : 0;
            if (a is string) a = SqlType.ToClr(a, b is double ? typeof(double) : b is decimal ? typeof(decimal) : typeof(long));
            if (b is string) b = SqlType.ToClr(b, a is double ? typeof(double) : a is decimal ? typeof(decimal) : typeof(long));
            if (a is double || b is double)
            {
                double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
                switch (op)
                {
                    case "+": return x + y;
                    case "-": return x - y;
                    case "*": return x * y;
                    case "/": if (y == 0) throw DivideByZero(); return x / y;
                    case "%": return x % y;
                }
            }
            if (a is decimal || b is decimal)
            {
                decimal x = Convert.ToDecimal(a), y = Convert.ToDecimal(b);
                switch (op)
                {
                    case "+": return x + y;
                    case "-": return x - y;
                    case "*": return x * y;
                    // Decimal quotients are rounded to 6 places here, while SQL Server derives the
                    // result scale from the operands' precision and scale.
                    case "/": if (y == 0) throw DivideByZero(); return Math.Round(x / y, 6);
                    case "%": return x % y;
                }
            }
            long l = Convert.ToInt64(a), r = Convert.ToInt64(b), v;
            switch (op)
            {
                case "+": v = l + r; break;
                case "-": v = l - r; break;
                case "*": v = l * r; break;
                case "/": if (r == 0) throw DivideByZero(); v = l / r; break;
                case "%": if (r == 0) throw DivideByZero(); v = l % r; break;
                case "&": v = l & r; break;
                case "|": v = l | r; break;
                case "^": v = l ^ r; break;
                default: throw new SqlError(102, "Incorrect syntax near '" + op + "'.", 15);
            }
            bool wide = a is long || b is long;
            // Integer results outside the int range come back as long instead of raising SQL
            // Server's arithmetic overflow error for int, so 2147483647 + 1 gives 2147483648 here.
            return !wide && v >= int.MinValue && v <= int.MaxValue ? (object)(int)v : v;
        }

        private static bool IsNumber(object v)
        {
            return v is int || v is long || v is short || v is byte || v is decimal || v is double;
        }

        private static SqlError DivideByZero()
        {
            return new SqlError(8134, "Divide by zero error encountered.");
        }

        #endregion
    }
}
