// Stand-in for Microsoft SQL Server: a small recursive-descent parser of the T-SQL the project sends.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SqlServerStandIn
{
    /// <summary>
    /// Разбор пакета T-SQL в список инструкций
    /// </summary>
    public class Parser
    {
        private static readonly HashSet<string> s_reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "where", "insert", "update", "delete", "create", "drop", "declare", "set", "if", "else",
            "begin", "end", "exec", "execute", "commit", "rollback", "order", "group", "having", "union", "join",
            "inner", "left", "right", "cross", "full", "outer", "on", "as", "and", "or", "not", "into", "values",
            "print", "return", "raiserror", "with", "while", "is", "in", "like", "between", "then", "when", "case",
            "top", "distinct", "null", "exists", "by", "asc", "desc", "go"
        };

        private readonly List<Token> m_tokens;
        private int m_pos;

        private Parser(string sql)
        {
            m_tokens = Lexer.Split(sql);
        }

        #region Инструкции

        /// <summary>
        /// Разбирает пакет инструкций
        /// </summary>
        public static List<Stmt> ParseBatch(string sql)
        {
            Parser p = new Parser(sql);
            List<Stmt> list = new List<Stmt>();
            while (p.Peek().Kind != TokenKind.End)
            {
                // GO is skipped here as a separator. SQL Server itself rejects GO as incorrect
                // syntax, because only client tools such as sqlcmd split batches on it.
                if (p.Accept(";") || p.Accept("go")) continue;
                list.Add(p.Statement());
            }
            return list;
        }

        /// <summary>
        /// Разбирает отдельный запрос SELECT (текст представления)
        /// </summary>
        public static Select ParseQuery(string sql)
        {
            Parser p = new Parser(sql);
            Select s = p.ParseSelect();
            p.Accept(";");
            if (p.Peek().Kind != TokenKind.End) throw p.Syntax();
            return s;
        }

        private Stmt Statement()
        {
            Token k = Peek();
            string w = k.Kind == TokenKind.Word ? k.Text.ToLowerInvariant() : "";
            switch (w)
            {
                case "select": return new Stmt { Kind = "select", Query = ParseSelect() };
                case "insert": return ParseInsert();
                case "update": return ParseUpdate();
                case "delete":
                {
                    Next();
                    Accept("from");
                    Stmt s = new Stmt { Kind = "delete", Name = ObjectName() };
                    if (Accept("where")) s.Where = Expr();
                    return s;
                }
                case "create": return ParseCreate();
                case "drop":
                {
                    Next();
                    Expect("table");
                    if (Peek().Is("if")) { Next(); Expect("exists"); }
                    Stmt s = new Stmt { Kind = "drop" };
                    do s.Names.Add(ObjectName()); while (Accept(","));
                    return s;
                }
                case "declare": return ParseDeclare();
                case "set": return ParseSet();
                case "if":
                {
                    Next();
                    Stmt s = new Stmt { Kind = "if" };
                    s.Exprs.Add(Expr());
                    s.Body.Add(Statement());
                    Accept(";");
                    if (Accept("else")) s.Else.Add(Statement());
                    return s;
                }
                case "while":
                {
                    Next();
                    Stmt s = new Stmt { Kind = "while" };
                    s.Exprs.Add(Expr());
                    s.Body.Add(Statement());
                    return s;
                }
                case "begin":
                    Next();
                    // A transaction name after BEGIN TRAN is not read here, so it is then parsed
                    // as a separate statement. SQL Server accepts an optional name or variable
                    // there.
                    if (Peek().Is("tran") || Peek().Is("transaction")) { Next(); return new Stmt { Kind = "tran" }; }
                    if (Accept("try")) return Block("try");
                    return Block(null);
                case "commit":
                case "rollback":
                    Next();
                    if (!Accept("tran") && !Accept("transaction")) Accept("work");
                    return new Stmt { Kind = "tran", Name = w };
                case "exec":
                case "execute":
                    Next();
                    return ParseExec();
                case "raiserror":
                {
                    Next();
                    Stmt s = new Stmt { Kind = "raiserror" };
                    Expect("(");
                    do s.Exprs.Add(Expr()); while (Accept(","));
                    Expect(")");
                    // Only one option word after WITH is consumed. SQL Server allows a
                    // comma-separated list such as LOG, NOWAIT, SETERROR.
                    if (Accept("with")) Next();
                    return s;
                }
                case "print":
                {
                    Next();
                    // PRINT parses as a no-op that only carries its expression. SQL Server returns
                    // the text to the client as an informational message.
                    Stmt s = new Stmt { Kind = "nop" };
                    s.Exprs.Add(Expr());
                    return s;
                }
                case "return":
                    Next();
                    // RETURN reads no value here, while SQL Server lets a procedure return an
                    // integer expression as its status.
                    return new Stmt { Kind = "return" };
            }
            if (k.Kind == TokenKind.Word || k.Kind == TokenKind.Name) return ParseExec();
            throw Syntax();
        }

        private Stmt Block(string kind)
        {
            Stmt s = new Stmt { Kind = "block" };
            while (!Peek().Is("end"))
            {
                if (Peek().Kind == TokenKind.End) throw Syntax();
                if (Accept(";")) continue;
                s.Body.Add(Statement());
            }
            Next();
            if (kind == "try")
            {
                // BEGIN TRY ... END TRY BEGIN CATCH ... END CATCH: ошибка блока TRY выполняет блок CATCH
                Expect("try");
                Expect("begin");
                Expect("catch");
                Stmt c = Block("catch");
                s.Else = c.Body;
                s.Name = "try";
            }
            else if (kind == "catch")
            {
                Expect("catch");
            }
            return s;
        }

        private Stmt ParseInsert()
        {
            Next();
            Accept("into");
            Stmt s = new Stmt { Kind = "insert", Name = ObjectName() };
            if (Peek().Is("(") && !Peek(1).Is("select"))
            {
                Next();
                do s.Names.Add(Ident()); while (Accept(","));
                Expect(")");
            }
            if (Accept("values"))
            {
                do
                {
                    Expect("(");
                    List<Node> row = new List<Node>();
                    do row.Add(Expr()); while (Accept(","));
                    Expect(")");
                    s.Rows.Add(row);
                } while (Accept(","));
            }
            else if (Peek().Is("exec") || Peek().Is("execute"))
            {
                Next();
                s.Body.Add(ParseExec());
            }
            else
            {
                bool paren = Accept("(");
                s.Query = ParseSelect();
                if (paren) Expect(")");
            }
            return s;
        }

        private Stmt ParseUpdate()
        {
            Next();
            Stmt s = new Stmt { Kind = "update", Name = ObjectName() };
            Expect("set");
            do
            {
                string col = Peek().Kind == TokenKind.Variable ? Next().Text : ColumnName();
                Expect("=");
                s.Names.Add(col);
                s.Exprs.Add(Expr());
            } while (Accept(","));
            if (Accept("where")) s.Where = Expr();
            return s;
        }

        private Stmt ParseCreate()
        {
            Next();
            Expect("table");
            Stmt s = new Stmt { Kind = "create", Name = ObjectName() };
            Expect("(");
            while (!Peek().Is(")"))
            {
                if (Peek().Is("constraint") || Peek().Is("primary") || Peek().Is("unique"))
                {
                    // Table constraints, and everything after a column's type (NULL, NOT NULL,
                    // DEFAULT, inline keys), are skipped and not kept in the statement. SQL Server
                    // enforces them.
                    SkipToComma();
                }
                else
                {
                    s.Names.Add(Ident());
                    s.Types.Add(ParseType(1));
                    SkipToComma();
                }
                if (!Accept(",")) break;
            }
            Expect(")");
            return s;
        }

        private void SkipToComma()
        {
            int depth = 0;
            while (Peek().Kind != TokenKind.End)
            {
                if (depth == 0 && (Peek().Is(",") || Peek().Is(")"))) return;
                if (Peek().Is("(")) depth++;
                if (Peek().Is(")")) depth--;
                Next();
            }
        }

        private Stmt ParseDeclare()
        {
            Next();
            Stmt s = new Stmt { Kind = "declare" };
            do
            {
                if (Peek().Kind != TokenKind.Variable) throw Syntax();
                s.Names.Add(Next().Text);
                Accept("as");
                s.Types.Add(ParseType(1));
                s.Exprs.Add(Accept("=") ? Expr() : null);
            } while (Accept(","));
            return s;
        }

        private Stmt ParseSet()
        {
            Next();
            if (Peek().Kind == TokenKind.Variable)
            {
                Stmt s = new Stmt { Kind = "set", Name = Next().Text };
                Expect("=");
                s.Exprs.Add(Expr());
                return s;
            }
            // SET <параметр сеанса> <значение>: принимается без действия
            if (Accept("transaction"))
            {
                Expect("isolation");
                Expect("level");
                if (Accept("read")) Next();
                else if (Accept("repeatable")) Expect("read");
                else Next();
                // The isolation level is parsed and discarded, while SQL Server changes it for the
                // session.
                return new Stmt { Kind = "nop" };
            }
            // Any other SET option, such as SET NOCOUNT ON, is consumed as option names followed
            // by one value token and has no effect. In SQL Server it changes session behaviour.
            Next();
            while (Accept(",")) Next();
            Next();
            return new Stmt { Kind = "nop" };
        }

        private Stmt ParseExec()
        {
            Stmt s = new Stmt { Kind = "exec" };
            if (Peek().Kind == TokenKind.Variable && Peek(1).Is("="))
            {
                Next();
                Next();
            }
            if (Accept("("))
            {
                s.Exprs.Add(Expr());
                Expect(")");
                return s;
            }
            s.Name = ObjectName();
            if (StatementEnds()) return s;
            do
            {
                string name = null;
                if (Peek().Kind == TokenKind.Variable && Peek(1).Is("="))
                {
                    name = Next().Text;
                    Next();
                }
                Token t = Peek();
                Node value;
                if ((t.Kind == TokenKind.Word && !t.Is("null")) || t.Kind == TokenKind.Name)
                {
                    Next();
                    value = new Node { Kind = t.Is("default") ? "default" : "lit", Value = t.Text };
                }
                else
                {
                    value = Unary();
                }
                // OUTPUT or OUT is accepted but not recorded, so nothing here marks the argument
                // for a value to be copied back as SQL Server does.
                if (!Accept("output")) Accept("out");
                s.Names.Add(name);
                s.Exprs.Add(value);
            } while (Accept(","));
            return s;
        }

        private bool StatementEnds()
        {
            Token t = Peek();
            return t.Kind == TokenKind.End || t.Is(";") || (t.Kind == TokenKind.Word && s_reserved.Contains(t.Text) && !t.Is("null"));
        }

        #endregion

        #region SELECT

        private Select ParseSelect()
        {
            Expect("select");
            Select q = new Select();
            if (Accept("distinct")) q.Distinct = true;
            else Accept("all");
            if (Accept("top"))
            {
                q.Top = Accept("(") ? ExprThen(")") : Primary();
                // PERCENT is consumed but not recorded, so TOP (10) PERCENT keeps the plain count
                // of 10. SQL Server returns that percentage of rows instead.
                Accept("percent");
            }
            do q.Items.Add(SelectItem()); while (Accept(","));
            if (Accept("into")) q.Into = ObjectName();
            if (Accept("from"))
            {
                q.From.Add(Source(null));
                while (true)
                {
                    if (Accept(",")) { q.From.Add(Source("cross")); continue; }
                    if (Accept("cross")) { Expect("join"); q.From.Add(Source("cross")); continue; }
                    string kind = null;
                    if (Accept("left")) { Accept("outer"); kind = "left"; }
                    else if (Accept("inner")) kind = "inner";
                    // Only INNER, LEFT [OUTER] and CROSS joins are read. RIGHT and FULL joins,
                    // which SQL Server supports, end the FROM list here and are not parsed as
                    // joins.
                    if (kind == null && !Peek().Is("join")) break;
                    Expect("join");
                    Node src = Source(kind ?? "inner");
                    Expect("on");
                    src.On = Expr();
                    q.From.Add(src);
                }
            }
            if (Accept("where")) q.Where = Expr();
            if (Accept("group"))
            {
                Expect("by");
                do q.GroupBy.Add(Expr()); while (Accept(","));
            }
            if (Accept("having")) q.Having = Expr();
            if (Accept("union"))
            {
                q.UnionAll = Accept("all");
                q.Union = ParseSelect();
            }
            if (Accept("order"))
            {
                Expect("by");
                do
                {
                    q.OrderBy.Add(Expr());
                    bool desc = Accept("desc");
                    if (!desc) Accept("asc");
                    q.OrderDesc.Add(desc);
                } while (Accept(","));
            }
            return q;
        }

        private Node SelectItem()
        {
            if (Accept("*")) return new Node { Kind = "star" };
            Token t = Peek();
            if ((t.Kind == TokenKind.Word || t.Kind == TokenKind.Name) && Peek(1).Is(".") && Peek(2).Is("*"))
            {
                Next(); Next(); Next();
                return new Node { Kind = "star", Qualifier = t.Text };
            }
            if (t.Kind == TokenKind.Variable && Peek(1).Is("="))
            {
                Next(); Next();
                return new Node { Kind = "assign", Value = t.Text, Args = { Expr() } };
            }
            if ((t.Kind == TokenKind.Name || t.Kind == TokenKind.String || (t.Kind == TokenKind.Word && !s_reserved.Contains(t.Text))) && Peek(1).Is("="))
            {
                Next(); Next();
                return new Node { Kind = "item", Alias = t.Text, Args = { Expr() } };
            }
            Node item = new Node { Kind = "item", Args = { Expr() } };
            item.Alias = OptionalAlias();
            return item;
        }

        private string OptionalAlias()
        {
            if (Accept("as")) return Next().Text;
            Token t = Peek();
            if (t.Kind == TokenKind.Name || t.Kind == TokenKind.String || (t.Kind == TokenKind.Word && !s_reserved.Contains(t.Text)))
            {
                Next();
                return t.Text;
            }
            return null;
        }

        private Node Source(string join)
        {
            Node src;
            if (Accept("("))
            {
                src = new Node { Kind = "subq", Query = ParseSelect() };
                Expect(")");
            }
            else
            {
                string name = ObjectName();
                src = new Node { Kind = "table", Name = name };
                if (Accept("("))
                {
                    src.Kind = "func";
                    if (!Peek().Is(")")) do src.Args.Add(Expr()); while (Accept(","));
                    Expect(")");
                }
            }
            src.Join = join;
            src.Alias = OptionalAlias();
            if (Peek().Is("with") && Peek(1).Is("("))
            {
                Next();
                Next();
                while (!Accept(")")) Next();
            }
            return src;
        }

        #endregion

        #region Выражения

        private Node ExprThen(string close)
        {
            Node e = Expr();
            Expect(close);
            return e;
        }

        private Node Expr()
        {
            Node left = AndExpr();
            while (Accept("or")) left = new Node { Kind = "or", Args = { left, AndExpr() } };
            return left;
        }

        private Node AndExpr()
        {
            Node left = NotExpr();
            while (Accept("and")) left = new Node { Kind = "and", Args = { left, NotExpr() } };
            return left;
        }

        private Node NotExpr()
        {
            if (Accept("not")) return new Node { Kind = "not", Args = { NotExpr() } };
            return Predicate();
        }

        private Node Predicate()
        {
            if (Accept("exists"))
            {
                Expect("(");
                Node ex = new Node { Kind = "exists", Query = ParseSelect() };
                Expect(")");
                return ex;
            }
            Node left = Additive();
            while (true)
            {
                Token t = Peek();
                if (t.Kind == TokenKind.Op && (t.Text == "=" || t.Text == "<>" || t.Text == "!=" || t.Text == "<" || t.Text == ">" ||
                    t.Text == "<=" || t.Text == ">=" || t.Text == "!<" || t.Text == "!>"))
                {
                    Next();
                    left = new Node { Kind = "bin", Name = t.Text, Args = { left, Additive() } };
                    continue;
                }
                if (Accept("is"))
                {
                    bool neg = Accept("not");
                    Expect("null");
                    left = new Node { Kind = "isnull", Negated = neg, Args = { left } };
                    continue;
                }
                bool not = Peek().Is("not") && (Peek(1).Is("in") || Peek(1).Is("like") || Peek(1).Is("between"));
                if (not) Next();
                if (Accept("in"))
                {
                    Node n = new Node { Kind = "in", Negated = not, Args = { left } };
                    Expect("(");
                    if (Peek().Is("select")) n.Query = ParseSelect();
                    else do n.Args.Add(Expr()); while (Accept(","));
                    Expect(")");
                    left = n;
                    continue;
                }
                if (Accept("like"))
                {
                    left = new Node { Kind = "like", Negated = not, Args = { left, Additive() } };
                    continue;
                }
                if (Accept("between"))
                {
                    Node lo = Additive();
                    Expect("and");
                    left = new Node { Kind = "between", Negated = not, Args = { left, lo, Additive() } };
                    continue;
                }
                return left;
            }
        }

        private Node Additive()
        {
            Node left = Multiplicative();
            while (Peek().Is("+") || Peek().Is("-") || Peek().Is("&") || Peek().Is("|") || Peek().Is("^"))
            {
                string op = Next().Text;
                left = new Node { Kind = "bin", Name = op, Args = { left, Multiplicative() } };
            }
            return left;
        }

        private Node Multiplicative()
        {
            Node left = Unary();
            while (Peek().Is("*") || Peek().Is("/") || Peek().Is("%"))
            {
                string op = Next().Text;
                left = new Node { Kind = "bin", Name = op, Args = { left, Unary() } };
            }
            return left;
        }

        private Node Unary()
        {
            if (Accept("-")) return new Node { Kind = "neg", Args = { Unary() } };
            if (Accept("+")) return Unary();
            if (Accept("~")) return new Node { Kind = "bnot", Args = { Unary() } };
            return Primary();
        }

        private Node Primary()
        {
            Token t = Peek();
            switch (t.Kind)
            {
                case TokenKind.Number:
                    Next();
                    return new Node { Kind = "lit", Value = NumberValue(t.Text) };
                case TokenKind.String:
                    Next();
                    return new Node { Kind = "lit", Value = t.Text };
                case TokenKind.Variable:
                    Next();
                    return new Node { Kind = "var", Name = t.Text };
            }
            if (Accept("("))
            {
                if (Peek().Is("select"))
                {
                    Node sq = new Node { Kind = "subq", Query = ParseSelect() };
                    Expect(")");
                    return sq;
                }
                return ExprThen(")");
            }
            if (Accept("null")) return new Node { Kind = "lit" };
            if (Accept("case")) return ParseCase();
            if (t.Is("cast") && Peek(1).Is("("))
            {
                Next(); Next();
                Node e = Expr();
                Expect("as");
                Node c = new Node { Kind = "cast", Type = ParseType(30), Args = { e } };
                Expect(")");
                return c;
            }
            if (t.Is("convert") && Peek(1).Is("("))
            {
                Next(); Next();
                Node c = new Node { Kind = "cast", Type = ParseType(30) };
                Expect(",");
                c.Args.Add(Expr());
                if (Accept(",")) c.Args.Add(Expr());
                Expect(")");
                return c;
            }
            if (t.Is("select") && Peek(1).Is(".")) Next();
            if (t.Kind == TokenKind.Word || t.Kind == TokenKind.Name || t.Is("."))
            {
                List<string> parts = NameParts();
                if (Accept("("))
                {
                    Node call = new Node { Kind = "call", Name = parts[parts.Count - 1] };
                    if (Accept("*")) call.Args.Add(new Node { Kind = "star" });
                    else if (!Peek().Is(")"))
                    {
                        if (Accept("distinct")) call.Negated = true;
                        do call.Args.Add(Expr()); while (Accept(","));
                    }
                    Expect(")");
                    return call;
                }
                return new Node { Kind = "col", Name = parts[parts.Count - 1], Qualifier = parts.Count > 1 ? parts[parts.Count - 2] : null };
            }
            throw Syntax();
        }

        private Node ParseCase()
        {
            Node c = new Node { Kind = "case" };
            c.Args.Add(Peek().Is("when") ? null : Expr());
            while (Accept("when"))
            {
                c.Args.Add(Expr());
                Expect("then");
                c.Args.Add(Expr());
            }
            if (Accept("else")) c.On = Expr();
            Expect("end");
            return c;
        }

        private static object NumberValue(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                string hex = text.Substring(2);
                byte[] bytes = new byte[hex.Length / 2];
                // With an odd number of hex digits the last digit is dropped, so 0x123 gives one
                // byte from "12". SQL Server instead pads on the left and gives 0x0123.
                for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                return bytes;
            }
            if (text.IndexOfAny(new[] { 'e', 'E' }) >= 0) return double.Parse(text, CultureInfo.InvariantCulture);
            if (text.Contains(".")) return decimal.Parse(text, CultureInfo.InvariantCulture);
            long l;
            if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out l))
            {
                // Integer literals above the int range become long here. SQL Server types such
                // literals as numeric (decimal), not bigint.
                if (l <= int.MaxValue) return (int)l;
                return l;
            }
            return decimal.Parse(text, CultureInfo.InvariantCulture);
        }

        private SqlType ParseType(int defaultSize)
        {
            string name = Ident();
            int size = 0, scale = 0;
            if (Peek().Is("(") && !(name.Equals("identity", StringComparison.OrdinalIgnoreCase)))
            {
                Next();
                if (Accept("max")) size = -1;
                else size = int.Parse(Next().Text, CultureInfo.InvariantCulture);
                if (Accept(",")) scale = int.Parse(Next().Text, CultureInfo.InvariantCulture);
                Expect(")");
            }
            return SqlType.Parse(name, size, scale, defaultSize);
        }

        #endregion

        #region Лексемы

        private List<string> NameParts()
        {
            List<string> parts = new List<string>();
            while (true)
            {
                Token t = Peek();
                if (t.Is("."))
                {
                    Next();
                    continue;
                }
                if (t.Kind != TokenKind.Word && t.Kind != TokenKind.Name) throw Syntax();
                parts.Add(Next().Text);
                if (!Peek().Is(".")) return parts;
            }
        }

        /// <summary>
        /// Имя объекта без базы и схемы (tempdb..#t - #t, dbo.obj - obj)
        /// </summary>
        private string ObjectName()
        {
            List<string> parts = NameParts();
            return parts[parts.Count - 1];
        }

        private string ColumnName()
        {
            return ObjectName();
        }

        private string Ident()
        {
            Token t = Next();
            if (t.Kind != TokenKind.Word && t.Kind != TokenKind.Name) throw Syntax(t);
            return t.Text;
        }

        private Token Peek(int k = 0)
        {
            int i = Math.Min(m_pos + k, m_tokens.Count - 1);
            return m_tokens[i];
        }

        private Token Next()
        {
            Token t = Peek();
            if (m_pos < m_tokens.Count - 1) m_pos++;
            return t;
        }

        private bool Accept(string text)
        {
            if (!Peek().Is(text)) return false;
            Next();
            return true;
        }

        private void Expect(string text)
        {
            if (!Accept(text)) throw Syntax();
        }

        private SqlError Syntax(Token t = null)
        {
            return new SqlError(102, string.Format("Incorrect syntax near '{0}'.", (t ?? Peek()).ToString()), 15);
        }

        #endregion
    }
}
