/*
 * Keeps the user's default personal account in the user setting DEFAULT_ACCOUNT and checks it
 * against the accounts corr_user_data() returns. GetDefaultAccount combines those rows with the
 * saved setting into one string array. SetDefaultAccount only overwrites the setting, so whatever
 * it stores is checked on the next read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Лицевой счет пользователя по умолчанию
    /// </summary>
    public sealed class PersonalAccountService
    {
        private PersonalAccountService() { }

        /// <summary>
        /// Код настройки пользователя со счетом по умолчанию
        /// </summary>
        private const string DEFAULT_ACCOUNT = "DEFAULT_ACCOUNT";

        /// <summary>
        /// Счет по умолчанию, в Data - string[]: [0] счет, [1] его номер (CACCOUNT), [2..] доступные пользователю счета.
        /// Если сохраненный счет не из доступных, по умолчанию - первый доступный.
        /// </summary>
        public static ServerQueryResult GetDefaultAccount(string connectionString)
        {
            try
            {
                // Only the first table is used; if the query returns none, the indexing below
                // throws and the catch reports failure.
                DataSet accounts = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, "select * from corr_user_data()");
                string saved = Utils.GetUserSetting(connectionString, DEFAULT_ACCOUNT);

                string account = "";
                string accountText = "";
                List<string> allowed = new List<string>();
                // Duplicate accounts are skipped, the first distinct one is the fallback, and a
                // later row equal to the saved value overrides it. Rows A, B, A, C with saved C
                // give [C, C's caccount, A, B, C], and with saved X they give [A, A's caccount, A,
                // B, C]. No rows give just two empty strings.
                foreach (DataRow row in accounts.Tables[0].Rows)
                {
                    string value = row["account"].ToString();
                    if (allowed.Contains(value)) continue;
                    allowed.Add(value);
                    if (allowed.Count == 1 || value == saved)
                    {
                        account = value;
                        // The display number comes from the same row that set the account, which
                        // is that account's first occurrence.
                        accountText = row["caccount"].ToString();
                    }
                }
                List<string> result = new List<string> { account, accountText };
                result.AddRange(allowed);
                return new ServerQueryResult(result.ToArray(), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения лицевого счета по умолчанию", ex);
                return new ServerQueryResult(null, false, "Ошибка получения лицевого счета по умолчанию", ex.Message);
            }
        }

        /// <summary>
        /// Сохраняет новый счет по умолчанию
        /// </summary>
        public static ServerQueryResult SetDefaultAccount(string connectionString, string oldAccount, string newAccount)
        {
            try
            {
                Logger.Debug(string.Format("Смена лицевого счета по умолчанию [{0} -> {1}]", oldAccount, newAccount));
                // The new account is stored without checking it against the allowed list, and
                // oldAccount is only logged. GetDefaultAccount falls back to the first allowed
                // account when the saved one is not among them.
                Utils.SetUserSetting(connectionString, DEFAULT_ACCOUNT, newAccount);
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка сохранения лицевого счета по умолчанию [{0}]", newAccount), ex);
                return new ServerQueryResult(null, false, "Ошибка сохранения лицевого счета по умолчанию", ex.Message);
            }
        }
    }
}
