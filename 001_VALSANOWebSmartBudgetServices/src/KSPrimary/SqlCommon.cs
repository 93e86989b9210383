/*
 * Runs SQL text received from the client exactly as given. It either runs it as a command
 * returning the number of affected rows or as a query whose result sets are all packed into one
 * DataSet. Both methods log the text at debug level, catch every exception and return it as an
 * unsuccessful ServerQueryResult rather than throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using VALSANO.Web.SmartBudget.Services;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// Выполнение текста SQL, присланного клиентом
    /// </summary>
    public static class SqlCommon
    {
        /// <summary>
        /// Выполняет команду без выборки, в Data - число затронутых строк
        /// </summary>
        public static ServerQueryResult ExecNonQuery(string connectionString, string command)
        {
            try
            {
                Logger.Debug(string.Format("Выполнение команды [{0}]", command));
                // The using blocks close the connection and dispose the command even when the
                // result is returned from inside them or the command throws.
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand sqlCommand = new SqlCommand(command, connection))
                {
                    // The timeout is taken from SqlHelper.SqlCommandTimeout instead of the ADO.NET
                    // default.
                    sqlCommand.CommandTimeout = SqlHelper.SqlCommandTimeout;
                    connection.Open();
                    // ExecuteNonQuery returns the affected row count, or -1 for statements such as
                    // SELECT that change no rows, and that number goes back as Data.
                    return new ServerQueryResult(sqlCommand.ExecuteNonQuery(), true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка выполнения команды [{0}]", command), ex);
                return new ServerQueryResult(null, false, "Ошибка выполнения команды на сервере", ex.Message);
            }
        }

        /// <summary>
        /// Выполняет запрос, в Data - упакованный набор данных со всеми выборками
        /// </summary>
        public static ServerQueryResult ExecutePackedDataSet(string connectionString, string commandText)
        {
            try
            {
                Logger.Debug(string.Format("Получение выборки [{0}]", commandText));
                // Every result set of the text becomes a table of the DataSet in order, and the
                // whole set is compressed for transport.
                DataSet result = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, commandText);
                return new ServerQueryResult(Utils.SerializeAndCompress(result), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения выборки [{0}]", commandText), ex);
                return new ServerQueryResult(null, false, "Ошибка получения данных с сервера", ex.Message);
            }
        }
    }
}
