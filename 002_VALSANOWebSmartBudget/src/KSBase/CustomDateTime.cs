/*
 * Formats a date as dd.MM.yyyy with invariant culture, the text SQL Server style 104 converts back
 * to a datetime; the time part is dropped.
 */
using System;
using System.Globalization;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Дата для SQL-выражения CONVERT(DATETIME, '...', 104)
    /// </summary>
    public static class CustomDateTime
    {
        public static string ConvertToDBDate(DateTime date)
        {
            return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }
    }
}
