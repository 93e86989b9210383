// Stand-in for Microsoft SQL Server: a result set (or relation being queried): named, typed columns and rows.
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlServerStandIn
{
    /// <summary>
    /// Набор строк: имена и типы колонок, строки значений (null - NULL)
    /// </summary>
    public class ResultSet
    {
        public List<string> Names = new List<string>();
        public List<SqlType> Types = new List<SqlType>();
        public List<object[]> Rows = new List<object[]>();

        private Dictionary<string, int> m_index;

        /// <summary>
        /// Номер колонки по имени без учёта регистра; -1 - нет такой
        /// </summary>
        public int IndexOf(string name)
        {
            if (m_index == null || m_index.Count != Names.Count)
            {
                m_index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = Names.Count - 1; i >= 0; i--) m_index[Names[i] ?? ""] = i;
            }
            int k;
            return m_index.TryGetValue(name, out k) ? k : -1;
        }

        public void AddColumn(string name, SqlType type)
        {
            Names.Add(name);
            Types.Add(type);
        }

        /// <summary>
        /// Значение колонки name строки row
        /// </summary>
        public object Get(int row, string name)
        {
            int i = IndexOf(name);
            if (i < 0) throw new SqlError(207, "Invalid column name '" + name + "'.");
            return Rows[row][i];
        }

        /// <summary>
        /// Набор строк таблицы данных (значения DBNull становятся null)
        /// </summary>
        public static ResultSet FromTable(DataTable table)
        {
            ResultSet rs = new ResultSet();
            foreach (DataColumn c in table.Columns) rs.AddColumn(c.ColumnName, SqlType.Of(c));
            foreach (DataRow r in table.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                object[] values = r.ItemArray;
                for (int i = 0; i < values.Length; i++) if (values[i] is DBNull) values[i] = null;
                rs.Rows.Add(values);
            }
            return rs;
        }
    }
}
