// Replacement for the Data Access Application Block's SqlHelper: the calls the web service makes, done with SqlClient.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    /// <summary>
    /// Выполнение команд SQL Server с возвратом набора данных
    /// </summary>
    public sealed class SqlHelper
    {
        private SqlHelper()
        {
        }

        /// <summary>
        /// Время ожидания выполнения команды, секунды
        /// </summary>
        public static int SqlCommandTimeout = 30;

        /// <summary>
        /// Выполняет команду на новом соединении и возвращает все ее результаты
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText)
        {
            return ExecuteDataset(connectionString, commandType, commandText, null);
        }

        /// <summary>
        /// Выполняет команду с параметрами на новом соединении и возвращает все ее результаты
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(commandText, connection))
            {
                command.CommandType = commandType;
                command.CommandTimeout = SqlCommandTimeout;
                if (commandParameters != null)
                {
                    foreach (SqlParameter parameter in commandParameters)
                    {
                        if (parameter.Value == null)
                            parameter.Value = System.DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                }
                DataSet result = new DataSet();
                connection.Open();
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    adapter.Fill(result);
                }
                command.Parameters.Clear();
                return result;
            }
        }
    }
}
