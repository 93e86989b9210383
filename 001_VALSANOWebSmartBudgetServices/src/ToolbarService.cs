/*
 * Fetches a document's toolbar menu by running the GET_DOC_MENU procedure with a document code and
 * two visibility values. It returns the result set packed by Utils.SerializeAndCompress inside a
 * ServerQueryResult. When a link value is given, the batch first looks up that link's object_var
 * in the gate table and passes it as a fourth procedure argument. SQL and other errors are logged
 * and turned into a failure result.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    public sealed class ToolbarService
    {
        private ToolbarService()
        {
        }

        /// <summary>
        /// Вызывает процедуру GET_DOC_MENU и возвращает её результат
        /// в сериализованном и сжатом виде.
        /// </summary>
        /// <param name="code">код документа</param>
        /// <param name="visibility1">первый параметр видимости</param>
        /// <param name="visibility2">второй параметр видимости</param>
        /// <returns>ServerQueryResult, в котором в DATA лежит сжатый DataSet</returns>
        public static ServerQueryResult GetToolBar(string connectionString,
                                                   string code,
                                                   string visibility1,
                                                   string visibility2,
                                                   string nLink)
        {
            Logger.Debug("Debug = false");
            string command = "GET_DOC_MENU @code , @visibility1, @visibility2";
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Null arguments are sent as DBNull so that the procedure receives SQL NULL.
            parameters.Add(new SqlParameter("@code", (object)code ?? DBNull.Value));
            parameters.Add(new SqlParameter("@visibility1", (object)visibility1 ?? DBNull.Value));
            parameters.Add(new SqlParameter("@visibility2", (object)visibility2 ?? DBNull.Value));
            if (!Misc.IsStringEmpty(nLink))
            {
                // The batch becomes DECLARE … SELECT @nLinkObjVar = object_var FROM gate WHERE
                // link = @nLink exec GET_DOC_MENU @code , @visibility1, @visibility2,
                // @nLinkObjVar; if no gate row matches, the variable stays NULL.
                command = string.Format("DECLARE @nLinkObjVar varchar(255) SELECT @nLinkObjVar = object_var " +
                                        " FROM gate WHERE link = @nLink exec {0}, @nLinkObjVar", command);
                parameters.Add(new SqlParameter("@nLink", nLink));
            }
            Logger.Debug(string.Format("Запрос тулбара [{0}]", command));
            // выполнение
            try
            {
                DataSet tree = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, command, parameters.ToArray());
                // конвертирование результата выполнения процедуры GET_DOC_MENU
                return new ServerQueryResult(Utils.SerializeAndCompress(tree), true);
            }
            catch (SqlException e)
            {
                // Both handlers log only the exception message and return it as the failure text.
                Logger.Error(e);
                return new ServerQueryResult(null, false, "", e.Message);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new ServerQueryResult(null, false, "", e.Message);
            }
        }
    }
}
