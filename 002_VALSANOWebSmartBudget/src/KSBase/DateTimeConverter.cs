using System;
using System.Globalization;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Даты в строке расчетного периода (формат yyyyMMdd)
    /// </summary>
    public static class DateTimeConverter
    {
        private const string SQL_FORM = "yyyyMMdd";

        public static string ToSqlForm(DateTime date)
        {
            return date.ToString(SQL_FORM, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Дата из строки yyyyMMdd; иная строка - исключение FormatException
        /// </summary>
        public static DateTime ConvertDT(string date)
        {
            return DateTime.ParseExact(date, SQL_FORM, CultureInfo.InvariantCulture);
        }
    }
}
