// Stand-in for Microsoft SQL Server: one lexical token of T-SQL text.
namespace SqlServerStandIn
{
    /// <summary>
    /// Вид лексемы
    /// </summary>
    public enum TokenKind { Word, Name, Variable, Number, String, Op, End }

    /// <summary>
    /// Лексема текста T-SQL
    /// </summary>
    public class Token
    {
        public TokenKind Kind;

        /// <summary>
        /// Текст лексемы (для строк - значение без кавычек, для [имён] - без скобок)
        /// </summary>
        public string Text;

        /// <summary>
        /// Является ли лексема словом text (без учёта регистра)
        /// </summary>
        public bool Is(string text)
        {
            return (Kind == TokenKind.Word || Kind == TokenKind.Op) && string.Equals(Text, text, System.StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Kind == TokenKind.End ? "конец текста" : Text;
        }
    }
}
