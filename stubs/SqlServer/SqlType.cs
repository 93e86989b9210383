// Stand-in for Microsoft SQL Server: a declared T-SQL data type and conversions to it.
using System;
using System.Data;
using System.Globalization;

namespace SqlServerStandIn
{
    /// <summary>
    /// Тип данных T-SQL: имя, тип .NET, длина (-1 = max), точность и масштаб
    /// </summary>
    public class SqlType
    {
        public string Name;
        public Type ClrType;
        public int Size;
        public byte Precision = 18;
        public byte Scale;

        private static readonly string[] s_dateFormats =
        {
            "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.fff", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "yyyyMMdd HH:mm:ss", "MM/dd/yyyy"
        };

        /// <summary>
        /// Тип по имени T-SQL и аргументам в скобках (размер -1 = max, 0 = не задан)
        /// </summary>
        public static SqlType Parse(string name, int size, int scale, int defaultSize)
        {
            SqlType t = new SqlType { Name = name.ToLowerInvariant() };
            switch (t.Name)
            {
                case "int": t.ClrType = typeof(int); break;
                case "bigint": t.ClrType = typeof(long); break;
                case "smallint": t.ClrType = typeof(short); break;
                case "tinyint": t.ClrType = typeof(byte); break;
                case "bit": t.ClrType = typeof(bool); break;
                case "decimal":
                case "numeric":
                    t.ClrType = typeof(decimal);
                    t.Precision = (byte)(size > 0 ? size : 18);
                    t.Scale = (byte)scale;
                    break;
                case "money":
                case "smallmoney": t.ClrType = typeof(decimal); t.Precision = 19; t.Scale = 4; break;
                case "float":
                case "real": t.ClrType = typeof(double); break;
                case "datetime":
                case "smalldatetime":
                case "date":
                case "datetime2": t.ClrType = typeof(DateTime); break;
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                    t.ClrType = typeof(string);
                    t.Size = size != 0 ? size : defaultSize;
                    break;
                case "text":
                case "ntext":
                case "xml": t.ClrType = typeof(string); t.Size = -1; break;
                case "sysname": t.ClrType = typeof(string); t.Size = 128; t.Name = "nvarchar"; break;
                case "uniqueidentifier": t.ClrType = typeof(string); t.Size = 36; t.Name = "varchar"; break;
                case "binary":
                case "varbinary":
                case "image":
                    t.ClrType = typeof(byte[]);
                    t.Size = t.Name == "image" ? -1 : (size != 0 ? size : defaultSize);
                    break;
                default: throw new SqlError(2715, "Column, parameter, or variable: Cannot find data type " + name + ".");
            }
            return t;
        }

        /// <summary>
        /// Тип колонки таблицы данных
        /// </summary>
        public static SqlType Of(DataColumn column)
        {
            SqlType declared = column.ExtendedProperties["type"] as SqlType;
            if (declared != null) return declared;
            return OfClr(column.DataType, column.MaxLength);
        }

        /// <summary>
        /// Тип по типу .NET (для строк и двоичных данных - с длиной)
        /// </summary>
        public static SqlType OfClr(Type type, int maxLength)
        {
            if (type == typeof(string)) return Parse("varchar", maxLength > 0 && maxLength <= 8000 ? maxLength : -1, 0, 0);
            if (type == typeof(byte[])) return Parse("varbinary", maxLength > 0 && maxLength <= 8000 ? maxLength : -1, 0, 0);
            if (type == typeof(int)) return Parse("int", 0, 0, 0);
            if (type == typeof(long)) return Parse("bigint", 0, 0, 0);
            if (type == typeof(short)) return Parse("smallint", 0, 0, 0);
            if (type == typeof(byte)) return Parse("tinyint", 0, 0, 0);
            if (type == typeof(bool)) return Parse("bit", 0, 0, 0);
            if (type == typeof(decimal)) return Parse("decimal", 18, 2, 0);
            if (type == typeof(double) || type == typeof(float)) return Parse("float", 0, 0, 0);
            if (type == typeof(DateTime)) return Parse("datetime", 0, 0, 0);
            return Parse("varchar", -1, 0, 0);
        }

        /// <summary>
        /// Приводит значение к типу (null - NULL); строки усекаются до длины типа
        /// </summary>
        public object Coerce(object value)
        {
            value = ToClr(value, ClrType);
            if (value is string && Size > 0 && ((string)value).Length > Size) value = ((string)value).Substring(0, Size);
            if (value is decimal) value = Math.Round((decimal)value, Scale, MidpointRounding.AwayFromZero);
            return value;
        }

        /// <summary>
        /// Приводит значение к типу .NET по правилам T-SQL
        /// </summary>
        public static object ToClr(object value, Type type)
        {
            if (value == null || value is DBNull) return null;
            if (value.GetType() == type) return value;
            try
            {
                if (type == typeof(string)) return ToText(value);
                if (value is string)
                {
                    string s = ((string)value).Trim();
                    if (type == typeof(DateTime))
                    {
                        DateTime d;
                        if (DateTime.TryParseExact(s, s_dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
                        return DateTime.Parse(s, CultureInfo.InvariantCulture);
                    }
                    if (type == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                    if (type == typeof(byte[])) return System.Text.Encoding.GetEncoding(1251).GetBytes(s);
                    if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
                    {
                        return Convert.ChangeType(long.Parse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture), type);
                    }
                    return Convert.ChangeType(decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                }
                if (value is bool && type != typeof(bool)) return Convert.ChangeType((bool)value ? 1 : 0, type);
                if (value is DateTime && type == typeof(double)) return ((DateTime)value - new DateTime(1900, 1, 1)).TotalDays;
                if (type == typeof(DateTime) && !(value is DateTime)) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(value));
                if (value is double && (type == typeof(int) || type == typeof(long))) value = Math.Truncate((double)value);
                if (value is decimal && (type == typeof(int) || type == typeof(long))) value = decimal.Truncate((decimal)value);
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (SqlError)
            {
                throw;
            }
            catch (Exception)
            {
                throw new SqlError(245, string.Format("Conversion failed when converting the value '{0}' to data type {1}.", ToText(value), type.Name));
            }
        }

        /// <summary>
        /// Текстовое представление значения, как его даёт CONVERT(varchar, ...)
        /// </summary>
        public static string ToText(object value)
        {
            if (value == null) return null;
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is byte[]) return System.Text.Encoding.GetEncoding(1251).GetString((byte[])value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
