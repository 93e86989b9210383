using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using log4net;
using log4net.Config;
using Allabex.Loggers;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Класс для записи связанный с логгированиями.
    /// </summary>
    public class ClientLogger
    {
        #region Constructors

        /// <summary>
        /// Конструктор для синглтона.
        /// </summary>
        private ClientLogger()
        {
            // ConfigureAndWatch reloads log.config whenever the file changes, so SetLogLevel
            // writing that file takes effect without a restart.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configFileName));
            log = LogManager.GetLogger("SmartBudget.Logging");

            // Routes the shared Allabex logger to the same log4net logger, so both write with one
            // configuration.
            Allabex.Loggers.Logger.Current.Log = log;
        }

        public static string LogLevel
        {
            get { return GetLogLevel(); }
            set { SetLogLevel(value); }
        }

        private static void SetLogLevel(string logLevel)
        {
            var doc = new XmlDocument();
            try
            {
                doc.Load(configFileName);

                // Only the level of the SmartBudget.Logging logger is rewritten; when the logger
                // or level node is missing, the file is saved unchanged.
                XmlNode loggerNode = doc.SelectSingleNode("//logger[@name = 'SmartBudget.Logging']");
                if (loggerNode != null)
                {
                    XmlNode levelNode = loggerNode.SelectSingleNode("level");
                    if (levelNode != null)
                        levelNode.Attributes["value"].Value = logLevel;
                }

                doc.Save(configFileName);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a bad config path or an unwritable file
                // leaves the old level in force.
                ClientLogger.Error("Произошла ошибка при смене уровня логгирования", ex);
            }
        }

        private static string GetLogLevel()
        {
            // Only three answers are possible: any level at DEBUG or below reads as "DEBUG", INFO
            // and WARN also read as "ERROR", and only levels above ERROR read as "OFF".
            if (Current.log.IsDebugEnabled)
                return "DEBUG";

            if (Current.log.IsErrorEnabled)
                return "ERROR";

            return "OFF";
        }

        #endregion

        #region Variables

        /// <summary>
        /// Доступ к сущности для синглтона.
        /// </summary>
        private static volatile ClientLogger m_current = null;

        // Создается только один объект
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Путь к файлу конфигурации.
        /// </summary>
        private static readonly String configFileName
            = String.Format(@"{0}\{1}", System.Windows.Forms.Application.StartupPath, "log.config");

        /// <summary>
        /// Представление лога.
        /// </summary>
        private readonly ILog log;

        #endregion

        #region Propertyes

        /// <summary>
        /// Основной метод. Получить экземпляр класса.
        /// </summary>
        public static ClientLogger Current
        {
            get
            {
                // Создаем экземпляр
                if (m_current == null)
                {
                    lock (syncRoot)
                    {
                        if (m_current == null) m_current = new ClientLogger();
                    }
                }

                return m_current;
            }
        }

        #endregion

        #region ILog Methods

        /// <summary>
        /// Метод выдачи отладочных логгерных сообщений.
        /// </summary>
        /// <param name="message">Сообщение для отладки.</param>
        public static void Debug(string message)
        {
            if (Current.log.IsDebugEnabled) Current.log.Debug(ExtractInfo(message));
        }

        /// <summary>
        /// Метод выдачи информационных логгерных сообщений.
        /// </summary>
        /// <param name="message">Информационное сообщение.</param>
        public static void Info(string message)
        {
            if (Current.log.IsInfoEnabled) Current.log.Info(ExtractInfo(message));
        }

        /// <summary>
        /// Метод выдачи предупреждений по поводу логгерных сообщений.
        /// </summary>
        /// <param name="message">Предупреждающее сообщение.</param>
        public static void Warn(string message)
        {
            if (Current.log.IsWarnEnabled) Current.log.Warn(ExtractInfo(message));
        }


        /// <summary>
        /// Метод выдачи ошибочных сообщений по поводу логгерных сообщений.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="e">Ошибка</param>
        public static void Error(string message, Exception e)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ExtractInfo(message), e);
        }

        /// <summary>
        /// Метод выдачи ошибочных сообщений по поводу логгерных сообщений.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        public static void Error(string message)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ExtractInfo(message));
        }

        /// <summary>
        /// Метод выдачи ошибочных сообщений по поводу логгерных сообщений.
        /// </summary>
        /// <param name="ex">класс ошибки</param>
        public static void Error(Exception ex)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ex.Message);
        }

        /// <summary>
        /// Метод выдачи фатальных сообщений по поводу логгерных сообщений.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        public static void Fatal(string message)
        {
            if (Current.log.IsFatalEnabled) Current.log.Fatal(ExtractInfo(message));
        }

        private static string ExtractInfo(string message)
        {
            String methodName = null;
            String fileName = null;

            // Frame 0 is ExtractInfo and frame 1 the public logging method, so the search starts
            // at the caller, frame 2, and moves up one frame when no source file name is
            // available.
            for (int level = 2; level < 4; level++)
            {
                var stackFrame = new StackFrame(level, true);
                methodName = stackFrame.GetMethod().ToString();
                fileName = Path.GetFileName(stackFrame.GetFileName());

                if (!Misc.IsStringEmpty(fileName))
                    break;
            }

            // Example result: "[Form1.cs - Void Save()] text"; the file name is empty when no
            // debug symbols are present.
            return String.Format(@"[{0} - {1}] {2}", fileName, methodName, message);
        }

        #endregion
    }
}
