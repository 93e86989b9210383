/*
 * Reads the current user's navigator tree from GET_NAVIGATOR_TREE and returns only its first
 * table, renamed navigator and packed on its own. Any further tables are dropped, and errors
 * become an unsuccessful ServerQueryResult.
 */
using System;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Дерево навигатора
    /// </summary>
    public sealed class NavigatorService
    {
        private NavigatorService() { }

        /// <summary>
        /// Узлы навигатора пользователя, в Data - упакованная таблица
        /// (LINK, NAME, OBJ_CODE, PARENT, IMAGE_ID, SORT, LINK_SELF)
        /// </summary>
        public static ServerQueryResult GetNavigatorTree(string connectionString)
        {
            try
            {
                DataSet tree = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, "exec GET_NAVIGATOR_TREE");
                // A result with no table at all is a failure, not an empty tree.
                if (tree.Tables.Count == 0)
                {
                    return new ServerQueryResult(null, false, "Не удалось получить навигатор", "GET_NAVIGATOR_TREE не вернула ни одной таблицы");
                }
                DataTable nodes = tree.Tables[0];
                // The table is removed from its DataSet before renaming and packing, so it is
                // serialized alone rather than as part of the set.
                tree.Tables.Remove(nodes);
                nodes.TableName = "navigator";
                return new ServerQueryResult(Utils.SerializeAndCompress(nodes), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения навигатора", ex);
                return new ServerQueryResult(null, false, "Не удалось получить навигатор", ex.Message);
            }
        }
    }
}
