using System;
using System.Data;
using System.Globalization;

using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Запись локального справочника: имена и значения заполненных полей строки словаря
    /// (значения хранятся строками в инвариантной культуре)
    /// </summary>
    public class LocalDictionaryRecord
    {
        private string[] m_fields = new string[0];
        private string[] m_values = new string[0];

        /// <summary>
        /// Имена полей записи
        /// </summary>
        public string[] Fields
        {
            get { return m_fields; }
            set { m_fields = value; }
        }

        /// <summary>
        /// Значения полей записи, по порядку имен
        /// </summary>
        public string[] Values
        {
            get { return m_values; }
            set { m_values = value; }
        }

        /// <summary>
        /// Конструктор для десериализации
        /// </summary>
        public LocalDictionaryRecord()
        {
        }

        /// <summary>
        /// Запись из строки словаря; пустые (DBNull) поля не запоминаются
        /// </summary>
        public LocalDictionaryRecord(DataRow row)
        {
            int count = 0;
            foreach (DataColumn column in row.Table.Columns)
                if (row[column] != DBNull.Value) count++;
            m_fields = new string[count];
            m_values = new string[count];
            int i = 0;
            foreach (DataColumn column in row.Table.Columns)
            {
                if (row[column] == DBNull.Value) continue;
                m_fields[i] = column.ColumnName;
                m_values[i] = Convert.ToString(row[column], CultureInfo.InvariantCulture);
                i++;
            }
        }

        /// <summary>
        /// Переносит значения записи в строку словаря (в поля, которые в ней есть)
        /// </summary>
        public void FillDataRow(Dictionary dictionary, DataRow row)
        {
            for (int i = 0; i < m_fields.Length; i++)
            {
                DataColumn column = row.Table.Columns[m_fields[i]];
                if (column == null) continue;
                try
                {
                    row[column] = Convert.ChangeType(m_values[i], column.DataType, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    ClientLogger.Error(String.Format("Поле [{0}] локальной записи справочника [{1}] не прочитано", m_fields[i], dictionary.DictionaryCode), ex);
                }
            }
        }
    }
}
