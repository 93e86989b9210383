// Stand-in for the Allabex logger hook: the shared logger that the client points at its own log4net logger.
using log4net;

namespace Allabex.Loggers
{
    /// <summary>
    /// Общий логгер: пишет через заданный ему log4net-логгер
    /// </summary>
    public class Logger
    {
        private static readonly Logger m_current = new Logger();

        /// <summary>
        /// Единственный экземпляр
        /// </summary>
        public static Logger Current
        {
            get { return m_current; }
        }

        /// <summary>
        /// log4net-логгер, в который идут сообщения
        /// </summary>
        public ILog Log { get; set; }
    }
}
