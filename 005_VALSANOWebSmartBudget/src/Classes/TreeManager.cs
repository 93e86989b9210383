/*
 * Builds the navigator tree of an UltraTree from a flat DataTable of navigator rows. The table is
 * loaded either from a local cache file or from the KSSmartService. Instances come from
 * GetTreeManager, which fills ManagerParams with the connection string, cache path and
 * forced-download flag. A loader must first store the table in m_navigatorNodes, and BuildTree
 * does nothing until then. The recursive overload links rows through their LINK_SELF and SORT
 * columns, and SetNodeImage gives each node collapsed and expanded icons chosen by IMAGE_ID.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win.UltraWinTree;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.Interfaces;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Объект инкапсулирует всю работу по построению дерева навигатора.
    /// </summary>
    public sealed class TreeManager : IManagableObject
    {
        /// <summary>
        /// Flat table shared by both loaders and BuildTree; rows supply LINK (node key), NAME
        /// (caption), OBJ_CODE, PARENT, IMAGE_ID, SORT and LINK_SELF.
        /// </summary>
        private DataTable m_navigatorNodes;
        /// <summary>
        /// Besides the request settings, its Result holds the outcome of the last load, written by
        /// both loaders.
        /// </summary>
        private ObjectManagerParams m_objectManagerParams;

        private TreeManager()
        {
        }

        /// <summary>
        /// Метод возвращает менеджера дерева
        /// </summary>
        public static TreeManager GetTreeManager()
        {
            var managerParams = new ObjectManagerParams
                                    {
                                        connectionString = SmartClientSettings.ConnectionString,
                                        fileName = Mapper.FilePath("navigator.xml"),
                                        isDownloadForced = SmartClientSettings.ForceNavigator,
                                        operationArguments = null
                                    };
            // Each call creates a new manager with no navigator data loaded yet.
            return new TreeManager {m_objectManagerParams = managerParams};
        }

        public void BuildTree(UltraTree utNavigator)
        {
            // Null means no loader has stored a table, so the tree is left as it is.
            if (m_navigatorNodes == null)
            {
                ClientLogger.Debug("Данные навигатора не инициализированы, дерево не строем.");
                return;
            }
            ClientLogger.Debug("Строим дерево навигатора.");
            // Exceptions while building are logged and swallowed, so nodes added before the
            // failure stay in the tree.
            try
            {
                BuildTree(null, null, utNavigator);
                ClientLogger.Debug("Дерево построено.");
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка построения дерева.", e);
            }
        }

        /// <summary>
        /// Recursive worker. With currentNode null it adds the root rows (LINK_SELF null) to the
        /// tree itself; otherwise it adds the rows whose LINK_SELF equals sortColumn under
        /// currentNode. sortColumn carries the SORT value of the parent row, not a column name.
        /// Example: a root row with SORT '10' gets as children every row whose LINK_SELF is '10'.
        /// It reads m_navigatorNodes without a null check, so a loader must have run.
        /// </summary>
        public void BuildTree(UltraTreeNode currentNode, string sortColumn, UltraTree utNavigator)
        {
            var filter = "LINK_SELF is null";
            if (sortColumn != null)
                filter = string.Format("LINK_SELF = '{0}'", sortColumn);
            var nodes = m_navigatorNodes.Select(filter);
            foreach (var node in nodes)
            {
                if (currentNode == null)
                {
                    var treeNode = new UltraTreeNode(node["LINK"].ToString(), node["NAME"].ToString());
                    
                    // PARENT is trimmed before it is stored, as it is before the '1' check below.
                    treeNode.Tag = new TreeLeaf(node["OBJ_CODE"].ToString(), node["PARENT"].ToString().Trim());
                    SetNodeImage(treeNode, node["IMAGE_ID"].ToString());

                    // Root rows are always searched for children, and those children are attached
                    // before the root itself is added to the tree.
                    BuildTree(treeNode, node["SORT"].ToString(), utNavigator);
                    utNavigator.Nodes.Add(treeNode);
                }
                else
                {
                    var treeNode = new UltraTreeNode(node["LINK"].ToString(), node["NAME"].ToString());
                    treeNode.Tag = new TreeLeaf(node["OBJ_CODE"].ToString(), node["PARENT"].ToString().Trim());

                    SetNodeImage(treeNode, node["IMAGE_ID"].ToString());

                    // Below the root level, only rows whose trimmed PARENT is '1' are searched for
                    // children. A row with any other PARENT value becomes a leaf even if other
                    // rows point at its SORT value.
                    if (node["PARENT"].ToString().Trim() == "1")
                        BuildTree(treeNode, node["SORT"].ToString(), utNavigator);
                    currentNode.Nodes.Add(treeNode);
                }
            }
        }

        /// <summary>
        /// Maps IMAGE_ID to a pair of embedded image names: the first is shown while the node is
        /// collapsed and the second while it is expanded. Only id '1' uses different images for the
        /// two states. Ids not listed, such as '10' or an empty string, fall back to document.png.
        /// </summary>
        private static void SetNodeImage(UltraTreeNode treeNode, string imageId)
        {
            string first; //картинка отображаемая для нода(свёрнут)
            string second; //отображаемая для нода(развёрнут)

            switch (imageId)
            {
                case "1":
                    first = "folder.png";
                    second = "folder_open.png";
                    break;
                case "2":
                    first = "document.png";
                    second = "document.png";
                    break;
                case "3":
                    first = "folder_open.png";
                    second = "folder_open.png";
                    break;
                case "4":
                    first = "dict.png";
                    second = "dict.png";
                    break;
                case "5":
                    first = "eod.png";
                    second = "eod.png";
                    break;
                case "6":
                    first = "report.png";
                    second = "report.png";
                    break;
                case "7":
                    first = "nastr1.png";
                    second = "nastr1.png";break;
                case "8":
                    first = "report_all_user.png";
                    second = "report_all_user.png";break;
                case "9":
                    first = "report_user.png";
                    second = "report_user.png";break;
                case "12":
                    first = "report_query.png";
                    second = "report_query.png";break;
                case "13":
                    first = "diagram.png";
                    second = "diagram.png";
                    break;
                case "15":
                    first = "Filter_sys.png";
                    second = "Filter_sys.png";
                    break;
                case "16":
                    first = "arm.png";
                    second = "arm.png";
                    break;
                default:
                    first = "document.png";
                    second = "document.png";
                    break;
            }

            // Both images come from the executing assembly. If either lookup fails, the user sees
            // a message box, the error is logged, and the node keeps whatever image was set before
            // the failure.
            try
            {
                Image image = AssemblyHandler.GetImageFromAssembly(Assembly.GetExecutingAssembly(), first);
                treeNode.Override.NodeAppearance.Image = image;

                image = AssemblyHandler.GetImageFromAssembly(Assembly.GetExecutingAssembly(), second);
                treeNode.Override.ExpandedNodeAppearance.Image = image;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Ошибка установки изображения узлу дерева.\r\n{0}", ex.Message), "Ошибка",
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                ClientLogger.Error("Ошибка установки изображения для узла дерева.", ex);
            }
        }

        #region IManagableObject Members

        public ObjectManagerParams ManagerParams
        {
            get
            {
                return m_objectManagerParams;
            }
        }

        public object GetFromFileCache()
        {
            ClientLogger.Debug(string.Format("Пытаемся загрузить дерево из кэша [{0}].",
                                             m_objectManagerParams.fileName));
            try
            {
                // The 'as' cast yields null when the file deserializes to something other than a
                // DataTable, and that is reported as an empty tree.
                m_navigatorNodes = ObjectSerializer.Deserialize(m_objectManagerParams.fileName, typeof(DataTable)) as DataTable;

                ClientLogger.Debug(string.Format("Дерево загружено из кэша."));

                // Result is overwritten even when the table turns out null, so it no longer holds
                // an earlier service response; it is not written if deserialization throws.
                m_objectManagerParams.Result =
                    global::KSCommon.Services.ServiceWrapper.GetResultObject(null, true);

                if (m_navigatorNodes == null)
                {
                    ClientLogger.Warn(string.Format("Дерево загружено, но пустое, возвращаем null."));
                    return null;
                }
                return m_navigatorNodes;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(
                    string.Format("Ошибка при загрузке дерева из кэша, возвращаем null [{0}].",
                                  m_objectManagerParams.fileName), ex);
                // A cache failure is rethrown to the caller after logging.
                throw;
            }
        }

        public object GetFromWebService(global::KSCommon.Services.KSSmartService service)
        {
            ClientLogger.Debug("Пытаемся загрузить дерево через сервис.");
            try
            {
                // The whole service response is stored in Result before Success is checked, so a
                // failed response can be inspected too.
                var rs = service.GetNavigatorTree(m_objectManagerParams.connectionString);
                //сохраняем результат оперции
                m_objectManagerParams.Result = rs;
                if (!rs.Success)
                {
                    ClientLogger.Error("Ошибка на сервисе при получении навигатора." + rs.LogMessage);
                    return null;
                }
                var buff = rs.Data as byte[];

                // An empty or non-byte[] payload returns null without unpacking and leaves
                // m_navigatorNodes as it was.
                if (buff == null || buff.Length == 0)
                {
                    ClientLogger.Debug(string.Format("Буфер с инфой навигатора пуст, возвращаем null."));
                    return null;
                }
                // A null from UnPackData does replace m_navigatorNodes, so BuildTree will then
                // skip building.
                m_navigatorNodes = Utils.UnPackData<DataTable>(buff);

                ClientLogger.Debug("Навигатор загружен.");
                if (m_navigatorNodes == null)
                {
                    ClientLogger.Error(string.Format("Навигатор загружен, но формат некорректен, возвращаем null."));
                    return null;

                }
                return m_navigatorNodes;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка при загрузке навигатора через сервис, возвращаем null", ex);
                throw;
            }
        }

        #endregion
    }
}
