using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Вспомогательные функции сервиса
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// XML-сериализация объекта (набор данных - вместе со схемой) и сжатие
        /// </summary>
        public static byte[] SerializeAndCompress(object value)
        {
            return KSZipHandler.Compress(ObjectSerializer.Serialize(value).ToArray());
        }

        /// <summary>
        /// Имя пользователя SQL из строки соединения
        /// </summary>
        public static string GetUserName(string connectionString)
        {
            return new SqlConnectionStringBuilder(connectionString).UserID;
        }

        /// <summary>
        /// Время ожидания команд SQL, секунды: тайм-аут, заданный в строке соединения
        /// </summary>
        public static int ExtractSqlCommandTimeout(string connectionString)
        {
            return new SqlConnectionStringBuilder(connectionString).ConnectTimeout;
        }

        /// <summary>
        /// Версия БКС, в Data - строка
        /// </summary>
        public static ServerQueryResult GetBksVersion(string connectionString)
        {
            try
            {
                DataSet version = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                    "exec get_val_1 'SYSTEM', 'BKS_VERSION', NULL");
                string result = "";
                if (version.Tables.Count > 0 && version.Tables[0].Rows.Count > 0)
                {
                    result = version.Tables[0].Rows[0]["value"].ToString();
                }
                return new ServerQueryResult(result, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения версии БКС", ex);
                return new ServerQueryResult(null, false, "Не удалось получить версию БКС", ex.Message);
            }
        }

        /// <summary>
        /// Настройка текущего пользователя (GET_USER_SETTING), null - не задана
        /// </summary>
        internal static string GetUserSetting(string connectionString, string code)
        {
            DataSet setting = SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                "exec GET_USER_SETTING @cCode = @cCode", new SqlParameter("@cCode", code));
            if (setting.Tables.Count == 0 || setting.Tables[0].Rows.Count == 0 || setting.Tables[0].Rows[0]["value"] == DBNull.Value)
            {
                return null;
            }
            return setting.Tables[0].Rows[0]["value"].ToString();
        }

        /// <summary>
        /// Сохраняет настройку текущего пользователя (SET_USER_SETTING)
        /// </summary>
        internal static void SetUserSetting(string connectionString, string code, string value)
        {
            SqlHelper.ExecuteDataset(connectionString, CommandType.Text,
                "exec SET_USER_SETTING @cCode = @cCode, @cValue = @cValue",
                new SqlParameter("@cCode", code), new SqlParameter("@cValue", (object)value ?? DBNull.Value));
        }

        /// <summary>
        /// Идентификаторы документов одной строкой через запятую
        /// </summary>
        internal static string JoinLinks(string[] links)
        {
            if (links == null)
            {
                return "";
            }
            return string.Join(",", links);
        }
    }
}
