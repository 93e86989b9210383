using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Класс - схема конкретной таблицы
    /// </summary>
    public class TableSchema
    {
        public Dictionary<string, string> ColumnTypes
        {
            get { return m_columnTypes; }
        }

        public string TableName
        {
            get  { return m_tableName;  }
        }

        /// <summary>
        /// Инициализация объекта схемы таблицы
        /// </summary>
        /// <param name="schemaTable">Таблица, описывающая схему</param>
        public TableSchema(DataTable schemaTable)
        {
            // A null schema table is logged before throwing, so the failure reaches the client log
            // even if the caller swallows the exception.
            if (schemaTable == null)
            {
                ClientLogger.Error("Не инициализирована таблица схема schemaTable = null");
                throw new NullReferenceException("Не инициализирована таблица схема schemaTable");
            }

            m_tableName = schemaTable.TableName;

            string colName;
            SqlDbType colType;
            int length;

            foreach (DataRow columnRow in schemaTable.Rows)
            {
                // Column names are lower-cased here, and the dictionary also ignores case, so "Id"
                // and "ID" would collide and Add would throw on the duplicate.
                colName = columnRow["ColumnName"].ToString().ToLower();
                // ProviderType is cast directly to SqlDbType, so the schema table must come from a
                // SQL Server provider, or the cast gives a wrong or invalid type name.
                colType = (SqlDbType)columnRow["ProviderType"];
                length = (int)columnRow["ColumnSize"];

                if (colType == SqlDbType.VarChar || colType == SqlDbType.Char || colType == SqlDbType.NVarChar ||
                    colType == SqlDbType.NChar || colType == SqlDbType.VarBinary || colType == SqlDbType.Binary)
                {
                    // Character and binary types keep their length, e.g. VarChar with ColumnSize 50
                    // becomes "VarChar(50)".
                    m_columnTypes.Add(colName, string.Format("{0}({1})", colType, length));
                }
                else if (colType == SqlDbType.Decimal)
                {
                    // Decimals always get scale 2 whatever the source scale; ColumnSize 18 gives
                    // "Decimal(18,2)".
                    m_columnTypes.Add(colName, string.Format("{0}({1},2)", colType, length));
                }
                else
                {
                    m_columnTypes.Add(colName, colType.ToString());
                }
            }
        }

        /// <summary>
        /// Проверяет содержит ли коллекция указанную колонку
        /// </summary>
        /// <param name="columnName">Название колонки</param>
        /// <returns>true - Если содержит колонку с указанным названием, иначе false</returns>
        public bool Contains(string columnName)
        {
            return m_columnTypes.ContainsKey(columnName);
        }

        /// <summary>
        /// Возвращает тип колонки с указанным названием
        /// </summary>
        /// <param name="columnName">Название колонки</param>
        /// <returns>Тип указанной колонки</returns>
        public string this[string columnName]
        {
            get { return m_columnTypes[columnName]; }
        }

        public string SqlScriptCreate
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // The "#" prefix makes SQL Server create a session-local temporary table, e.g.
                // "CREATE TABLE #Orders ([id] Int,[name] VarChar(50))".
                sb.AppendFormat("CREATE TABLE #{0} (", TableName);

                string colType;
                foreach (string columnName in m_columnTypes.Keys)
                {
                    colType = m_columnTypes[columnName];
                    sb.AppendFormat("[{0}] {1},", columnName, colType);
                }

                // The trailing comma left by the loop is trimmed before the closing parenthesis;
                // with no columns the result is "CREATE TABLE #T ()", which SQL Server rejects.
                return string.Format("{0})", sb.ToString().TrimEnd(','));
            }
        }

        /// <summary>
        /// Коллекция типов колонок
        /// </summary>
        private readonly Dictionary<string, string> m_columnTypes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        private readonly string m_tableName;
    }
}
