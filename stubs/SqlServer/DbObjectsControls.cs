// Stand-in for Microsoft SQL Server: the value tables of a document's tree (table type 22) in the document procedures.
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlServerStandIn
{
    public static partial class DbObjects
    {
        /// <summary>
        /// Тип таблицы дерева документа и таблиц, ключ которых - узел дерева
        /// </summary>
        private const int TreeTableType = 22;

        private static bool IsTreeTable(object[] t)
        {
            return t[5] != null && Convert.ToInt32(t[5]) == TreeTableType;
        }

        /// <summary>
        /// Поле таблицы значений со ссылкой на документ: CHILD_FIELD; у таблиц дерева (их CHILD_FIELD - ссылка
        /// на родительский узел) - ключ заголовка
        /// </summary>
        private static string DocField(ResultSet tables, object[] t)
        {
            return IsTreeTable(t) ? (string)tables.Rows[0][4] : (string)t[3];
        }

        /// <summary>
        /// Записывает строки таблицы дерева документа из временной таблицы. Узлы самого дерева (таблица ссылается
        /// сама на себя) получают новые ключи, ссылки на родительские узлы и ключи узлов в таблицах событий
        /// переводятся на них (keys - старый ключ -> новый, общий для таблиц документа)
        /// </summary>
        private static void SaveTreeRows(ResultSet lines, object[] t, DataTable detail, string docField, object link, object newLink, bool several, Dictionary<string, object> keys)
        {
            bool self = string.Equals(t[0] as string, t[1] as string, StringComparison.OrdinalIgnoreCase);
            string key = (string)t[4], mappedField = self ? (string)t[3] : key;
            int di = lines.IndexOf(docField);
            List<DataRow> added = new List<DataRow>();
            foreach (object[] line in lines.Rows)
            {
                if (several && di >= 0 && Engine.Compare(line[di], link) != 0) continue;
                DataRow d = detail.NewRow();
                for (int i = 0; i < lines.Names.Count; i++) if (detail.Columns.Contains(lines.Names[i])) SetValue(d, lines.Names[i], line[i]);
                if (self)
                {
                    string old = Convert.ToString(d[key]);
                    d[key] = Database.NextLink(detail, key);
                    keys[old] = d[key];
                }
                d[docField] = newLink;
                detail.Rows.Add(d);
                added.Add(d);
            }
            foreach (DataRow d in added)
            {
                object mapped;
                if (!d.IsNull(mappedField) && keys.TryGetValue(Convert.ToString(d[mappedField]), out mapped)) d[mappedField] = mapped;
            }
        }
    }
}
