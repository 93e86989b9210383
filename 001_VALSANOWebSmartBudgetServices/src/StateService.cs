/*
 * Runs SQL queries for the SmartBudget services and wraps each outcome in a ServerQueryResult: a
 * success carrying a payload, or a failure carrying an error text. GetState and GetUserInfo return
 * whole result sets packed by Utils.SerializeAndCompress, while GetRospis returns one summed
 * amount as a string. Every method catches all exceptions, logs them through Logger and returns a
 * failure result instead of throwing, so callers must check the result rather than rely on
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Data;


namespace  VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Сервис, производящий запрос 
    /// </summary>
    public class StateService
    {
        /// <summary>
        /// Выполнение запроса в которое включается состояние
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static VALSANO.Web.SmartBudget.KSPrimary.ServerQueryResult GetState(string connectionString, string command)
        {
            try
            {
                
                // The command text is executed exactly as passed in, with no parameters.
                DataSet stateData = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, command);

                // A null or table-less DataSet is reported as a failure instead of sending an
                // empty payload.
                if (stateData == null || stateData.Tables.Count == 0)
                {
                    return new KSPrimary.ServerQueryResult(null, false, "", "Запрос не вернул ни одной таблицы");
                }

                return new KSPrimary.ServerQueryResult(Utils.SerializeAndCompress(stateData), true);
            }
            catch (Exception ex)
            {
                // логирование
                Logger.Error("Ошибка при получении информации режимов", ex);
                return new KSPrimary.ServerQueryResult(null, false, "", ex.Message);
            }
        }

        /// <summary>
        /// Функция получающая сумму по указанным лицевому и бюджетной классификации
        /// </summary>
        /// <param name="account"></param>
        /// <param name="bkValues"></param>
        /// <returns></returns>
        public static KSPrimary.ServerQueryResult GetRospis(
            string connectionString, 
            string account, 
            string date,
            string[] bkValues)
        {
            try
            {
                // Exactly six values are required because each one is matched by position to a
                // column in the columns array below.
                if (bkValues == null || bkValues.Length != 6)
                {
                    return new KSPrimary.ServerQueryResult(null, false, "Ошибка вычисления росписи", "Неверное число параметров БК");
                }

                string command = "SELECT SUM(SUMMA) FROM v_DocBR WHERE OBJECT IN (dbo.obj_id('DOCUMENTS_7700248'),dbo.obj_id('DOCUMENTS_0520714'),dbo.obj_id('DOCUMENTS_7700022'), dbo.obj_id('DOCUMENTS_7700023'), dbo.obj_id('DOCUMENTS_0520713')) and ACCOUNT2=@account";

                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@account", (object)account ?? DBNull.Value));

                // Index i of bkValues filters column i, and the parameter name @bk{i} uses the
                // same index, so each value binds to its own column.
                String[] columns = new String[] { "dep", "div", "tgt", "exp", "item", "add_bk" };
                
                for (int i = 0; i < bkValues.Length; i++)
                {
                    // An empty value filters for NULL and adds no parameter; for example {"01",
                    // "", ...} appends AND dep = @bk0 AND div IS NULL.
                    if (KSPrimary.Misc.IsStringEmpty(bkValues[i]))
                    {
                        command += string.Format(" AND {0} IS NULL", columns[i]);
                    }
                    else
                    {
                        command += String.Format(" AND {0} = @bk{1}", columns[i], i);
                        parameters.Add(new SqlParameter("@bk" + i, bkValues[i]));
                    }
                }

                // выполняем запрос
                DataSet sumData = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, command, parameters.ToArray());

                // 0 показывает, что росписи нет
                string sum = "0";
                // SUM over no matching rows returns a single NULL row, which falls through to the
                // default "0".
                if (sumData.Tables[0].Rows.Count > 0 && sumData.Tables[0].Rows[0][0] != DBNull.Value)
                {
                    // ToString formats the number according to the current thread culture.
                    sum = sumData.Tables[0].Rows[0][0].ToString();
                }

                return new KSPrimary.ServerQueryResult(sum, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка вычисления росписи", ex);
                return new KSPrimary.ServerQueryResult(null, false, "", ex.Message);
            }
        }

        /// <summary>
        /// Пользовательская информация
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static KSPrimary.ServerQueryResult GetUserInfo(string connectionString)
        {
            try
            {
                DataSet userData = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, "select * from corr_user_data()");

                // ищем повторы
                if (userData.Tables[0].Rows.Count > 0)
                {
                    // Sorting by caccount puts equal accounts next to each other, so one pass
                    // comparing each row with the previous one finds every repeat; for accounts A,
                    // A, B the second A is deleted and A, B remain.
                    DataRow[] sortedRows = userData.Tables[0].Select("", "caccount ASC");
                    string prevAccount = "";
                    for (int i = 0; i < sortedRows.Length; i++)
                    {
                        // The account is read before Delete because a deleted row's values can no
                        // longer be read; prevAccount is updated on every row, deleted ones
                        // included.
                        string account = sortedRows[i]["caccount"].ToString();
                        if (account == prevAccount)
                        {
                            sortedRows[i].Delete();
                        }
                        prevAccount = account;
                    }
                }

                return new KSPrimary.ServerQueryResult(Utils.SerializeAndCompress(userData), true);
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка получения информации по счету пользователя");
                return new KSPrimary.ServerQueryResult(null, false, "", e.Message);
            }
        }
    }
}
