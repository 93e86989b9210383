/*
 * Stores and returns the user's working period as a single user setting string kept under
 * WORK_PERIOD. GetDateTime reads that setting. When nothing is stored it builds a default covering
 * the current calendar month, then returns the string as compressed UTF-16 bytes. SetDateTime
 * writes the client's string back unchanged. Both methods log failures and return them as an
 * unsuccessful result instead of throwing.
 */
using System;
using System.Globalization;
using System.Text;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Расчетный период пользователя
    /// </summary>
    public sealed class DateTimeService
    {
        /// <summary>
        /// The private constructor leaves the static methods as the only entry point.
        /// </summary>
        private DateTimeService() { }

        /// <summary>
        /// Код настройки пользователя с расчетным периодом
        /// </summary>
        private const string WORK_PERIOD = "WORK_PERIOD";

        /// <summary>
        /// Расчетный период, в Data - сжатая строка UTF-16
        /// current_yyyyMMdd$begin_yyyyMMdd$end_yyyyMMdd$cded_0|1$list_N#...; если период не сохранен - текущий месяц
        /// </summary>
        public static ServerQueryResult GetDateTime(string connectionString)
        {
            try
            {
                string period = Utils.GetUserSetting(connectionString, WORK_PERIOD);
                if (Misc.IsStringEmpty(period))
                {
                    // The default period runs from the first day of today's month to the day
                    // before the first of next month, so it ends on the month's last day whatever
                    // its length. Invariant culture keeps the yyyyMMdd digits independent of the
                    // server's culture.
                    DateTime today = DateTime.Today;
                    DateTime begin = new DateTime(today.Year, today.Month, 1);
                    period = string.Format("current_{0}$begin_{1}$end_{2}$cded_1$list_0#За месяц#За неделю#За день#За период",
                        today.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                        begin.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                        begin.AddMonths(1).AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                }
                // Both a stored period and a generated default are logged before they are
                // returned.
                Logger.Debug(string.Format("Расчетный период [{0}]", period));
                // Encoding.Unicode is UTF-16 little-endian, so the client must decompress and then
                // decode with that same encoding.
                return new ServerQueryResult(KSZipHandler.Compress(Encoding.Unicode.GetBytes(period)), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения расчетного периода", ex);
                return new ServerQueryResult(null, false, "Ошибка получения расчетного периода", ex.Message);
            }
        }

        /// <summary>
        /// Сохраняет расчетный период пользователя (строка того же вида, что отдает GetDateTime)
        /// </summary>
        public static ServerQueryResult SetDateTime(string connectionString, string dateTime)
        {
            try
            {
                // The string is stored without validation, and GetDateTime later returns any
                // non-empty stored value as is.
                Utils.SetUserSetting(connectionString, WORK_PERIOD, dateTime);
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка сохранения расчетного периода [{0}]", dateTime), ex);
                return new ServerQueryResult(null, false, "Ошибка сохранения расчетного периода", ex.Message);
            }
        }
    }
}
