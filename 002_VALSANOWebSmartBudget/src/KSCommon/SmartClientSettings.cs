using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Настройки клиента: из appSettings файла SmartBudget.exe.config,
    /// имя пользователя и пароль - из окна входа
    /// </summary>
    public static class SmartClientSettings
    {
        #region Fields

        private const string PROFILES_FILE = "profiles.xml";

        /// <summary>
        /// Адрес веб-сервиса (.asmx)
        /// </summary>
        public static string AppServer;

        /// <summary>
        /// SQL-сервер
        /// </summary>
        public static string SqlServer;

        /// <summary>
        /// База данных
        /// </summary>
        public static string DataBase;

        /// <summary>
        /// Имя пользователя SQL
        /// </summary>
        public static string UserName;

        /// <summary>
        /// Пароль пользователя SQL
        /// </summary>
        public static string Password;

        /// <summary>
        /// Время ожидания ответа веб-сервиса, мс
        /// </summary>
        public static int ServiceTimeout;

        /// <summary>
        /// Время ожидания команд SQL на сервере, с (передается в строке соединения)
        /// </summary>
        public static int SqlCommandTimeout;

        /// <summary>
        /// Работа в локальной сети: документ сервера открывается без вопроса о загрузке
        /// </summary>
        public static bool Lan;

        /// <summary>
        /// Всегда загружать с сервиса, минуя кэш
        /// </summary>
        public static bool ForceDocumentSchema;
        public static bool ForceToolbar;
        public static bool ForceNavigator;
        public static bool ForceDates;
        public static bool ForceComplexSettings;

        /// <summary>
        /// Сжимать первичные документы перед отправкой
        /// </summary>
        public static bool CompressPrimary;

        /// <summary>
        /// Перечитывать весь список документов после передачи на сервер
        /// </summary>
        public static bool RefreshDocumentList;

        /// <summary>
        /// Штамп версии справочников для синхронизации
        /// </summary>
        public static long DictionariesStamp;

        /// <summary>
        /// Наименование комплекса
        /// </summary>
        public static string ComplexName;

        /// <summary>
        /// Папка данных клиента (кэш и локальные документы)
        /// </summary>
        public static string DataPath;

        #endregion

        #region Constructors

        static SmartClientSettings()
        {
            AppServer = Read("AppServer", "http://127.0.0.1/KSSmartService.asmx");
            SqlServer = Read("SqlServer", "127.0.0.1");
            DataBase = Read("DataBase", string.Empty);
            ServiceTimeout = ReadInt("ServiceTimeout", 100000);
            SqlCommandTimeout = ReadInt("SqlCommandTimeout", 30);
            Lan = ReadBool("Lan");
            ForceDocumentSchema = ReadBool("ForceDocumentSchema");
            ForceToolbar = ReadBool("ForceToolbar");
            ForceNavigator = ReadBool("ForceNavigator");
            ForceDates = ReadBool("ForceDates");
            ForceComplexSettings = ReadBool("ForceComplexSettings");
            CompressPrimary = ReadBool("CompressPrimary");
            RefreshDocumentList = ReadBool("RefreshDocumentList");
            DataPath = Read("DataPath", Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartBudget"));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Строка соединения с базой данных, передается сервису при каждом вызове;
        /// время ожидания команд сервис берет из Connect Timeout
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = SqlServer ?? string.Empty;
                builder.InitialCatalog = DataBase ?? string.Empty;
                builder.UserID = UserName ?? string.Empty;
                builder.Password = Password ?? string.Empty;
                builder.ConnectTimeout = SqlCommandTimeout;
                return builder.ConnectionString;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Сохранен ли локально профиль соединения (пользователь, пароль, сервер, база),
        /// без которого автономная работа не разрешается
        /// </summary>
        public static bool HasConnectionString(string userName, string password, string sqlServer, string dataBase)
        {
            return LoadProfiles().Contains(ProfileKey(userName, password, sqlServer, dataBase));
        }

        /// <summary>
        /// Сохраняет профиль текущего соединения для автономной работы
        /// (после успешного входа)
        /// </summary>
        public static void SaveConnectionString()
        {
            List<string> profiles = LoadProfiles();
            string key = ProfileKey(UserName, Password, SqlServer, DataBase);
            if (profiles.Contains(key))
            {
                return;
            }
            profiles.Add(key);
            ObjectSerializer.Serialize(Mapper.FilePath(PROFILES_FILE), profiles.ToArray());
        }

        #endregion

        #region Private

        /// <summary>
        /// Профиль хранится как хэш, пароль в открытом виде не пишется
        /// </summary>
        private static string ProfileKey(string userName, string password, string sqlServer, string dataBase)
        {
            string profile = string.Join("\n", new string[] { userName, password, sqlServer, dataBase });
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(profile)));
            }
        }

        private static List<string> LoadProfiles()
        {
            string fileName = Mapper.FilePath(PROFILES_FILE);
            if (!File.Exists(fileName))
            {
                return new List<string>();
            }
            try
            {
                return new List<string>((string[])ObjectSerializer.Deserialize(fileName, typeof(string[])));
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка чтения сохраненных профилей соединения", e);
                return new List<string>();
            }
        }

        private static string Read(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static int ReadInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }

        private static bool ReadBool(string key)
        {
            bool value;
            return bool.TryParse(ConfigurationManager.AppSettings[key], out value) && value;
        }

        #endregion
    }
}
