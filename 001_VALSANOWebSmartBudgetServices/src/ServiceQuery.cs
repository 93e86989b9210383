using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using Microsoft.ApplicationBlocks.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Общие приемы вызова процедур базы для сервисов отчетов, обмена и настроек документов
    /// </summary>
    internal static class ServiceQuery
    {
        #region Значения параметров

        /// <summary>
        /// Строковое значение параметра: пустая строка и "NULL" передаются как NULL
        /// </summary>
        public static object Value(string value)
        {
            if (Misc.IsStringEmpty(value) || Misc.IsStringsEqual(value.Trim(), "NULL"))
                return DBNull.Value;
            return value;
        }

        /// <summary>
        /// Целое значение параметра (линк, идентификатор): пустая строка и "NULL" передаются как NULL
        /// </summary>
        public static object IntValue(string value)
        {
            object result = Value(value);
            return result == DBNull.Value ? result : int.Parse(value.Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Список линков через запятую; каждый линк проверяется как целое число
        /// </summary>
        public static string LinkList(IEnumerable<string> links)
        {
            List<string> result = new List<string>();
            if (links != null)
            {
                foreach (string link in links)
                {
                    if (!Misc.IsStringEmpty(link))
                        result.Add(int.Parse(link.Trim(), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                }
            }
            return string.Join(",", result.ToArray());
        }

        /// <summary>
        /// Параметр запроса; null передается как NULL
        /// </summary>
        public static SqlParameter Param(string name, object value)
        {
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Путь сервера в виде, понятном файловой системе (Server.MapPath дает пути с "\")
        /// </summary>
        public static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        #endregion

        #region Выполнение

        /// <summary>
        /// Выполняет запрос с параметрами и называет таблицы результата по порядку
        /// </summary>
        public static DataSet Execute(string connectionString, string command, string[] tableNames, params SqlParameter[] parameters)
        {
            DataSet result = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, command, parameters);
            NameTables(result, tableNames);
            return result;
        }

        /// <summary>
        /// Выполняет сценарий клиента (создает и заполняет временные таблицы),
        /// затем на том же соединении - запрос с параметрами
        /// </summary>
        public static DataSet ExecuteAfterScript(string connectionString, string script, string command, string[] tableNames, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand scriptCommand = new SqlCommand(script, connection))
                {
                    scriptCommand.CommandTimeout = SqlHelper.SqlCommandTimeout;
                    scriptCommand.ExecuteNonQuery();
                }
                using (SqlCommand queryCommand = new SqlCommand(command, connection))
                {
                    queryCommand.CommandTimeout = SqlHelper.SqlCommandTimeout;
                    queryCommand.Parameters.AddRange(parameters);
                    DataSet result = new DataSet();
                    using (SqlDataAdapter adapter = new SqlDataAdapter(queryCommand))
                    {
                        adapter.Fill(result);
                    }
                    queryCommand.Parameters.Clear();
                    NameTables(result, tableNames);
                    return result;
                }
            }
        }

        /// <summary>
        /// Дает таблицам набора имена из списка (по порядку)
        /// </summary>
        private static void NameTables(DataSet data, string[] tableNames)
        {
            if (tableNames == null)
                return;
            for (int i = 0; i < tableNames.Length && i < data.Tables.Count; i++)
                data.Tables[i].TableName = tableNames[i];
        }

        #endregion
    }
}
