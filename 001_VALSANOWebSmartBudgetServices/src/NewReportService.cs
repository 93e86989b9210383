/*
 * Serves report setup to the client through stored procedures: full report settings, the groupings
 * below a given parent and the saved values of a report variant. Each method passes its arguments
 * as SQL parameters and names the result tables. It then compresses the DataSet and turns any
 * exception into a logged, unsuccessful ServerQueryResult. Link and parent arrive as strings and
 * go through ServiceQuery.IntValue, while report code and variant go through ServiceQuery.Value.
 */
using System;
using System.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Сервис отчетов нового вида: настройки отчета, варианты, группировки
    /// </summary>
    public sealed class NewReportService
    {
        /// <summary>
        /// Only static members are used; the private constructor stops instances.
        /// </summary>
        private NewReportService() { }

        /// <summary>
        /// Имена таблиц настроек отчета в порядке результатов GET_REPORT_SETTINGS
        /// </summary>
        private static readonly string[] SettingsTables = new string[] { "report", "controls", "otbors", "trees", "variants", "user" };

        /// <summary>
        /// Настройки отчета: report, controls, otbors, trees, variants, user
        /// </summary>
        /// <param name="link">линк отчета</param>
        /// <param name="variant">вариант отчета ("null" - не выбран)</param>
        /// <param name="user">пользователь</param>
        /// <param name="repCode">код отчета</param>
        /// <returns>в Data - упакованный DataSet</returns>
        public static ServerQueryResult GetReportSettings(string connectionString, string link, string variant, string user, string repCode)
        {
            try
            {
                // The six names are given to the result sets by position, so their order must
                // match the order GET_REPORT_SETTINGS returns them in. The user is passed as
                // given, while link, code and variant are converted first.
                DataSet settings = ServiceQuery.Execute(connectionString,
                    "exec GET_REPORT_SETTINGS @nLink = @nLink, @cRepCode = @cRepCode, @cVariant = @cVariant, @cUser = @cUser", SettingsTables,
                    ServiceQuery.Param("@nLink", ServiceQuery.IntValue(link)),
                    ServiceQuery.Param("@cRepCode", ServiceQuery.Value(repCode)),
                    ServiceQuery.Param("@cVariant", ServiceQuery.Value(variant)),
                    ServiceQuery.Param("@cUser", user));
                // Fewer than six tables is reported as incomplete settings instead of returning a
                // partial set. For example, four tables give a failure quoting the link and the
                // count 4.
                if (settings.Tables.Count < SettingsTables.Length)
                {
                    return new ServerQueryResult(null, false, "Не удалось получить настройки отчета",
                                                 string.Format("Настройки отчета [{0}] неполны: {1} таблиц", link, settings.Tables.Count));
                }
                return new ServerQueryResult(Utils.SerializeAndCompress(settings), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения настроек отчета [{0}]", link), ex);
                return new ServerQueryResult(null, false, "Ошибка получения настроек отчета", ex.Message);
            }
        }

        /// <summary>
        /// Группировки отчета, дочерние для parent (пустой parent - верхний уровень)
        /// </summary>
        /// <returns>в Data - упакованный DataSet с таблицей group</returns>
        public static ServerQueryResult GetGroup(string link, string repNum, string parent, string connectionString)
        {
            try
            {
                // Here the connection string comes last in the arguments, unlike the other
                // methods. The rep number is passed unchanged, and parent is converted by IntValue
                // like the link.
                DataSet groups = ServiceQuery.Execute(connectionString,
                    "exec GET_REPORT_GROUP @nLink = @nLink, @cRepNum = @cRepNum, @nParent = @nParent", new string[] { "group" },
                    ServiceQuery.Param("@nLink", ServiceQuery.IntValue(link)),
                    ServiceQuery.Param("@cRepNum", repNum),
                    ServiceQuery.Param("@nParent", ServiceQuery.IntValue(parent)));
                return new ServerQueryResult(Utils.SerializeAndCompress(groups), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения группировок отчета [{0}]", link), ex);
                return new ServerQueryResult(null, false, "Ошибка получения группировок отчета", ex.Message);
            }
        }

        /// <summary>
        /// Сохраненные значения параметров и отборов варианта отчета
        /// </summary>
        /// <returns>в Data - упакованный DataSet с таблицей variant (code, value)</returns>
        public static ServerQueryResult GetReportVariant(string connectionString, string link, string variant, string user)
        {
            try
            {
                // The result is a single table named variant. The variant goes through
                // ServiceQuery.Value as in GetReportSettings, so both calls get the same parameter
                // value for the same input.
                DataSet values = ServiceQuery.Execute(connectionString,
                    "exec GET_REPORT_VARIANT @nLink = @nLink, @cVariant = @cVariant, @cUser = @cUser", new string[] { "variant" },
                    ServiceQuery.Param("@nLink", ServiceQuery.IntValue(link)),
                    ServiceQuery.Param("@cVariant", ServiceQuery.Value(variant)),
                    ServiceQuery.Param("@cUser", user));
                return new ServerQueryResult(Utils.SerializeAndCompress(values), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения варианта [{0}] отчета [{1}]", variant, link), ex);
                return new ServerQueryResult(null, false, "Ошибка получения варианта отчета", ex.Message);
            }
        }
    }
}
