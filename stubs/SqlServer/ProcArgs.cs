// Stand-in for Microsoft SQL Server: the arguments of a procedure call (positional and @name = value).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SqlServerStandIn
{
    /// <summary>
    /// Аргументы вызова процедуры
    /// </summary>
    public class ProcArgs
    {
        public List<string> Names = new List<string>();
        public List<object> Values = new List<object>();
        public List<SqlType> Types = new List<SqlType>();

        public void Add(string name, object value, SqlType type)
        {
            Names.Add(name);
            Values.Add(value);
            Types.Add(type);
        }

        /// <summary>
        /// Значение параметра по имени или, если имени нет, по позиции; null - не передан или NULL
        /// </summary>
        public object Get(string name, int position)
        {
            for (int i = 0; name != null && i < Names.Count; i++)
            {
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return Values[i];
            }
            if (position >= 0 && position < Names.Count && Names[position] == null) return Values[position];
            return null;
        }

        public string Str(string name, int position)
        {
            return SqlType.ToText(Get(name, position));
        }

        public int? Int(string name, int position)
        {
            object v = Get(name, position);
            if (v == null || (v is string && ((string)v).Trim() == "")) return null;
            return (int)SqlType.ToClr(v, typeof(int));
        }

        /// <summary>
        /// Список ссылок из строки вида "12,15,20"
        /// </summary>
        public List<int> Links(string name, int position)
        {
            List<int> links = new List<int>();
            string s = Str(name, position);
            if (s == null) return links;
            foreach (string part in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                links.Add(int.Parse(part, CultureInfo.InvariantCulture));
            }
            return links;
        }
    }
}
