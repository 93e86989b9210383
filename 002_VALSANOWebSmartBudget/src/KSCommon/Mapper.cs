using System.IO;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Пути к папкам и файлам кэша клиента в его папке данных (SmartClientSettings.DataPath)
    /// </summary>
    public static class Mapper
    {
        /// <summary>
        /// Папка локальных (не кэшируемых с сервера) данных пользователя
        /// </summary>
        private const string LOCAL_DIR = "LOCAL";

        /// <summary>
        /// Папка настроек отображения таблиц
        /// </summary>
        private const string LAYOUTS_DIR = "LAYOUTS";

        /// <summary>
        /// Папка шаблонов отчетов
        /// </summary>
        private const string REP_DIR = "NEW_REP";

        /// <summary>
        /// Папка кэша (создается при обращении)
        /// </summary>
        public static string DirPath(string subDir)
        {
            return Ensure(Path.Combine(SmartClientSettings.DataPath, subDir));
        }

        /// <summary>
        /// Файл кэша в папке данных
        /// </summary>
        public static string FilePath(string fileName)
        {
            return Path.Combine(Ensure(SmartClientSettings.DataPath), fileName);
        }

        /// <summary>
        /// Папка настроек отображения таблиц объекта
        /// </summary>
        public static string LayoutPath(string code)
        {
            return Ensure(Path.Combine(Path.Combine(SmartClientSettings.DataPath, LAYOUTS_DIR), code));
        }

        /// <summary>
        /// Папка локальных данных пользователя
        /// </summary>
        public static string LocalDirPath(string dir)
        {
            return Ensure(Path.Combine(Path.Combine(SmartClientSettings.DataPath, LOCAL_DIR), dir));
        }

        /// <summary>
        /// Папка шаблонов отчетов
        /// </summary>
        public static string RepPath()
        {
            return DirPath(REP_DIR);
        }

        private static string Ensure(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
