// Stand-in for Microsoft SQL Server: the registry of the product's procedures and functions, and their common helpers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>
    /// Процедуры, табличные и скалярные функции базы данных продукта (имена в нижнем регистре)
    /// </summary>
    public static partial class DbObjects
    {
        public static readonly Dictionary<string, Action<Engine, ProcArgs>> Procedures = new Dictionary<string, Action<Engine, ProcArgs>>();
        public static readonly Dictionary<string, Func<Engine, List<object>, ResultSet>> TableFunctions = new Dictionary<string, Func<Engine, List<object>, ResultSet>>();
        public static readonly Dictionary<string, Func<Engine, List<object>, object>> ScalarFunctions = new Dictionary<string, Func<Engine, List<object>, object>>();

        static DbObjects()
        {
            RegisterMetadata();
            RegisterDocuments();
            RegisterServices();
            RegisterReports();
            RegisterDialogs();
            RegisterStart();
        }

        #region Общие помощники

        /// <summary>
        /// Ошибка процедуры (как RAISERROR с уровнем 16)
        /// </summary>
        private static SqlError Fail(string message)
        {
            return new SqlError(50000, message);
        }

        /// <summary>
        /// Идентификатор объекта по коду; null - нет такого
        /// </summary>
        private static object ObjectId(Engine e, string code)
        {
            ResultSet rs = e.Query("select LINK from objects where CODE = @c", "@c", code);
            return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
        }

        /// <summary>
        /// Код объекта по идентификатору; null - нет такого
        /// </summary>
        private static string ObjectCode(Engine e, object link)
        {
            ResultSet rs = e.Query("select CODE from objects where LINK = @l", "@l", link);
            return rs.Rows.Count == 0 ? null : (string)rs.Rows[0][0];
        }

        /// <summary>
        /// Значение свойства объекта (object_props); null - нет такого
        /// </summary>
        private static string Prop(Engine e, string objCode, string propCode)
        {
            ResultSet rs = e.Query("select VALUE from object_props where OBJ_CODE = @o and PROP_CODE = @p", "@o", objCode, "@p", propCode);
            return rs.Rows.Count == 0 ? null : (string)rs.Rows[0][0];
        }

        /// <summary>
        /// Список ссылок для IN (...) из целых чисел
        /// </summary>
        private static string InList(IEnumerable<int> links)
        {
            string list = string.Join(",", links);
            return "(" + (list.Length == 0 ? "NULL" : list) + ")";
        }

        /// <summary>
        /// Живые строки таблицы данных, где колонка column равна value
        /// </summary>
        private static List<DataRow> RowsWhere(DataTable table, string column, object value)
        {
            return table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && Engine.Compare(r[column] is DBNull ? null : r[column], value) == 0).ToList();
        }

        /// <summary>
        /// Записывает значение в колонку строки с приведением к её типу
        /// </summary>
        private static void SetValue(DataRow row, string column, object value)
        {
            DataColumn c = row.Table.Columns[column];
            row[c] = SqlType.Of(c).Coerce(value) ?? DBNull.Value;
        }

        private static string Html(string text)
        {
            return System.Security.SecurityElement.Escape(text ?? "");
        }

        #endregion
    }
}
