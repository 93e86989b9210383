// Stand-in for Microsoft SQL Server: an error that the server answers with an ERROR token.
using System;

namespace SqlServerStandIn
{
    /// <summary>
    /// Ошибка сервера: номер и текст уходят клиенту токеном ERROR
    /// </summary>
    public class SqlError : Exception
    {
        /// <summary>
        /// Номер ошибки SQL Server
        /// </summary>
        public int Number { get; private set; }

        /// <summary>
        /// Уровень серьёзности
        /// </summary>
        public byte Severity { get; private set; }

        public SqlError(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Severity = severity;
        }
    }
}
