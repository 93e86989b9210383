/*
 * Writes application log entries through one log4net logger named SmartBudget.Logging, configured
 * once from log.config in the web application's root. Every static write method goes through the
 * lazily created Current instance. The first write must therefore happen inside an HTTP request,
 * because both the configuration path and the message prefix read HttpContext.Current. Each
 * message, except in the exception-only Error overload, gets a prefix from ExtractInfo with the
 * client's address and host, the caller's source file and the calling method.
 */
using System;
using System.Web;
using log4net;
using System.Diagnostics;
using System.IO;

namespace VALSANO.Web.SmartBudget.Services
{
    public class Logger
    {
        private readonly ILog log;
        /// <summary>
        /// Volatile so that the double-checked null test in Current sees a fully built instance
        /// written by another thread.
        /// </summary>
        private static volatile Logger m_current = null;
        /// <summary>
        /// Specify Locking Object
        /// </summary>
        private static readonly object syncRoot = new Object();

        private Logger()
        {
            // MapPath resolves log.config against the current request, so this constructor fails
            // if it runs outside a request.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(HttpContext.Current.Server.MapPath("log.config")));
            log = LogManager.GetLogger("SmartBudget.Logging");
        }

        /// <summary>
        /// Current
        /// </summary>
        public static Logger Current
        {
            get
            {
                if (m_current == null)
                {
                    // lock instance/syncRoot 
                    lock (syncRoot)
                    {
                        // if instance is still null, get new instance
                        if (m_current == null)
                        {
                            m_current = new Logger();
                        }
                    }
                }
                return m_current;
            }
        }

        /// <summary>
        /// Пишем дебаг
        /// </summary>
        /// <param name="message"></param>
        public static void Debug(string message)
        {
            if (Current.log.IsDebugEnabled) Current.log.Debug(ExtractInfo(message));
        }

        /// <summary>
        /// Пишем инфо
        /// </summary>
        /// <param name="message"></param>
        public static void Info(string message)
        {
            if (Current.log.IsInfoEnabled) Current.log.Info(ExtractInfo(message));
        }

        /// <summary>
        /// Пишем ворнинг
        /// </summary>
        /// <param name="message"></param>
        public static void Warn(string message)
        {
            if (Current.log.IsWarnEnabled) Current.log.Warn(ExtractInfo(message));
        }

        /// <summary>
        /// Пишем эррор
        /// </summary>
        /// <param name="message"></param>
        public static void Error(string message, Exception e)
        {
            if (Current.log.IsErrorEnabled) Current.log.Error(ExtractInfo(message), e);
        }

        /// <summary>
        /// Пишем эррор
        /// </summary>
        /// <param name="message"></param>
        public static void Error(string message)
        {
            if (Current.log.IsErrorEnabled) Current.log.Error(ExtractInfo(message));
        }


        /// <summary>
        /// Logs only the exception message at error level, with no caller or client prefix and no
        /// stack trace.
        /// </summary>
        public static void Error(Exception ex)
        {
            if (Current.log.IsErrorEnabled) Current.log.Error(ex.Message);
        }

        /// <summary>
        /// Пишем фтал
        /// </summary>
        /// <param name="message"></param>
        public static void Fatal(string message)
        {
            if (Current.log.IsFatalEnabled) Current.log.Fatal(ExtractInfo(message));
        }

        private static string ExtractInfo(string message)
        {
            // Frame 0 is ExtractInfo, frame 1 is the public Logger method, and frame 2 is the code
            // that called it, so ExtractInfo must be called directly from those methods.
            StackFrame frame = new StackFrame(2, true);
            String callingMethod = frame.GetMethod().ToString();
            String callingFile = System.IO.Path.GetFileName(frame.GetFileName());
            // The layout is [address@host] [file - method] message, and the file part is empty
            // when the frame has no symbol information.
            return String.Format("[{0}@{1}] [{2} - {3}] {4}",
                                 HttpContext.Current.Request.UserHostAddress,
                                 HttpContext.Current.Request.UserHostName,
                                 callingFile,
                                 callingMethod,
                                 message);
        }
    }
}
