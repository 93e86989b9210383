// Stand-in for Microsoft SQL Server: the product's database, held in memory from a DataSet XML file.
using System;
using System.Data;
using System.IO;

namespace SqlServerStandIn
{
    /// <summary>
    /// База данных: таблицы из файла данных (DataSet XML со схемой), представления (таблица sys_views:
    /// NAME, SQL) и учётные записи (таблица sys_users: login, password). Изменения живут до конца процесса.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Блокировка: один запрос к данным в каждый момент
        /// </summary>
        public readonly object Sync = new object();

        public DataSet Data { get; private set; }

        public Database(string file)
        {
            Data = new DataSet();
            Data.ReadXml(file, XmlReadMode.ReadSchema);
            // Дополнительные файлы данных database_*.xml рядом с основным читаются в тот же набор
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            foreach (string extra in Directory.GetFiles(folder, "database_*.xml"))
            {
                DataSet part = new DataSet();
                part.ReadXml(extra, XmlReadMode.ReadSchema);
                Data.Merge(part, false, MissingSchemaAction.Add);
            }
            Data.AcceptChanges();
        }

        /// <summary>
        /// Таблица по имени без учёта регистра; null - нет такой
        /// </summary>
        public DataTable Table(string name)
        {
            foreach (DataTable t in Data.Tables)
            {
                if (string.Equals(t.TableName, name, StringComparison.OrdinalIgnoreCase)) return t;
            }
            return null;
        }

        /// <summary>
        /// Текст запроса представления; null - нет такого
        /// </summary>
        public string ViewSql(string name)
        {
            DataTable views = Table("sys_views");
            if (views == null) return null;
            foreach (DataRow r in views.Rows)
            {
                if (string.Equals(r["NAME"].ToString(), name, StringComparison.OrdinalIgnoreCase)) return r["SQL"].ToString();
            }
            return null;
        }

        /// <summary>
        /// Проверяет пару имя/пароль по таблице sys_users
        /// </summary>
        public bool CheckLogin(string login, string password)
        {
            lock (Sync)
            {
                foreach (DataRow r in Table("sys_users").Rows)
                {
                    if (string.Equals(r["login"].ToString(), login, StringComparison.OrdinalIgnoreCase) && r["password"].ToString() == password) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Следующее значение ключа: наибольшее значение колонки плюс 1
        /// </summary>
        public static int NextLink(DataTable table, string column)
        {
            int max = 0;
            foreach (DataRow r in table.Rows)
            {
                if (r.RowState != DataRowState.Deleted && !(r[column] is DBNull)) max = Math.Max(max, Convert.ToInt32(r[column]));
            }
            return max + 1;
        }
    }
}
