using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Коллекция таблиц схем. Используется для получения схемы
    /// нужной таблицы
    /// </summary>
    public class TableSchemaCollection : IEnumerable
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="schemaDataSet">Датасет таблиц схем</param>
        public TableSchemaCollection(DataSet schemaDataSet)
        {
            // A null data set is logged before throwing, since the exception carries no message of
            // its own.
            if (schemaDataSet == null)
            {
                ClientLogger.Error("Датасет с таблицами схемами schemaDataSet == null");
                throw new NullReferenceException();
            }

            TableSchema schema;

            foreach (DataTable table in schemaDataSet.Tables)
            {
                schema = new TableSchema(table);
                // Table names are compared ignoring case, so two tables whose names differ only in
                // case make Add throw and abort construction.
                m_tableSchemas.Add(table.TableName, schema);
            }
        }

        /// <summary>
        /// Кол-во схем в коллекции
        /// </summary>
        public int Count
        {
            get { return m_tableSchemas.Count; }
        }

        /// <summary>
        /// Проверяет содержит ли коллекция таблицу с указанным названием
        /// </summary>
        /// <param name="tableName">Название таблицы</param>
        /// <returns>true - Если содержит таблицу с указанным названием, иначе false</returns>
        public bool Contains(string tableName)
        {
            return m_tableSchemas.ContainsKey(tableName);
        }

        /// <summary>
        /// Индексатор коллекции TableSchemaCollection
        /// Возвращает схему таблицы с указанным названием
        /// </summary>
        /// <param name="tableName">Название таблицы</param>
        /// <returns>Схема указанной таблицы</returns>
        public TableSchema this[string tableName]
        {
            get { return m_tableSchemas[tableName]; }
        }

        /// <summary>
        /// Получить скрипт создания временных таблиц по всем схемам
        /// </summary>
        public string SqlScriptCreate
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // Enumerates through TableSchemaEnumerator, so each item is a TableSchema rather
                // than a key/value pair.
                foreach (TableSchema tableSchema in this)
                {
                    // One CREATE statement per line; an empty collection gives an empty script.
                    sb.AppendLine(tableSchema.SqlScriptCreate);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Возвращает итератор схем в коллекции
        /// </summary>
        /// <returns>Итератор схем</returns>
        public IEnumerator GetEnumerator()
        {
            // Wraps the dictionary enumerator so that foreach over the collection yields the
            // schemas themselves.
            return new TableSchemaEnumerator(m_tableSchemas);
        }

        /// <summary>
        /// Коллекция схем таблиц. Ключ - название таблицы, Значение - схема таблицы
        /// </summary>
        private readonly Dictionary<string, TableSchema> m_tableSchemas = new Dictionary<string, TableSchema>(StringComparer.InvariantCultureIgnoreCase);
    }
}
