// Stand-in for Microsoft SQL Server: splits T-SQL text into tokens.
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Разбор текста T-SQL на лексемы
    /// </summary>
    public static class Lexer
    {
        /// <summary>
        /// Возвращает лексемы текста; последний элемент - End
        /// </summary>
        public static List<Token> Split(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    // Block comments end at the first closing mark, and an unclosed one silently
                    // runs to the end of the text. SQL Server nests block comments and rejects an
                    // unclosed one with a missing end comment mark error.
                    int end = sql.IndexOf("*/", i + 2);
                    i = end < 0 ? n : end + 2;
                    continue;
                }
                int start = i;
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    tokens.Add(new Token { Kind = TokenKind.String, Text = ReadQuoted(sql, ref i, '\'') });
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    tokens.Add(new Token { Kind = TokenKind.Name, Text = ReadQuoted(sql, ref i, c == '[' ? ']' : '"') });
                    continue;
                }
                if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < n && System.Uri.IsHexDigit(sql[i])) i++;
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = sql.Substring(start, i - start) });
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E'))
                    {
                        i++;
                        if (i < n && (sql[i] == '+' || sql[i] == '-')) i++;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = sql.Substring(start, i - start) });
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    string word = sql.Substring(start, i - start);
                    tokens.Add(new Token { Kind = c == '@' ? TokenKind.Variable : (c == '#' ? TokenKind.Name : TokenKind.Word), Text = word });
                    continue;
                }
                string op = i + 1 < n ? sql.Substring(i, 2) : null;
                if (op == "<>" || op == "!=" || op == "<=" || op == ">=" || op == "!<" || op == "!>")
                {
                    i += 2;
                }
                else
                {
                    op = c.ToString();
                    i++;
                }
                tokens.Add(new Token { Kind = TokenKind.Op, Text = op });
            }
            tokens.Add(new Token { Kind = TokenKind.End, Text = "" });
            return tokens;
        }

        private static string ReadQuoted(string sql, ref int i, char close)
        {
            StringBuilder sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= sql.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.", 15);
                char c = sql[i++];
                if (c == close)
                {
                    if (i < sql.Length && sql[i] == close) { sb.Append(close); i++; continue; }
                    return sb.ToString();
                }
                sb.Append(c);
            }
        }
    }
}
