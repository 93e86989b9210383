/*
 * Fetches report settings or report variant values as a DataSet for the object manager, through
 * the IManagableObject calls. The data comes either from a serialized file named in the manager
 * parameters or from KSSmartService. Instances come only from GetReportManager, which binds the
 * parameters. The number of operation arguments then decides which service method is called.
 */
using System.Data;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Менеджер настроек и вариантов отчетов нового вида
    /// </summary>
    public sealed class NewReportManager : Interfaces.IManagableObject
    {
        private ObjectManagerParams m_objectManagerParams;

        /// <summary>
        /// Private, so every instance has its parameters set through GetReportManager.
        /// </summary>
        private NewReportManager()
        { }

        /// <summary>
        /// Аргументы: {линк, вариант, пользователь, код отчета} - настройки отчета;
        /// {линк, вариант, пользователь} - значения варианта
        /// </summary>
        public static NewReportManager GetReportManager(ObjectManagerParams objectManagerParams)
        {
            NewReportManager manager = new NewReportManager();
            manager.m_objectManagerParams = objectManagerParams;
            return manager;
        }

        #region IManagableObject Members

        public ObjectManagerParams ManagerParams
        {
            get { return m_objectManagerParams; }
        }

        public object GetFromFileCache()
        {
            // Gives null when the file does not deserialize to a DataSet.
            return KSPrimary.ObjectSerializer.Deserialize(m_objectManagerParams.fileName, typeof(DataSet)) as DataSet;
        }

        public object GetFromWebService(global::KSCommon.Services.KSSmartService service)
        {
            // Sets the timeout to five times SmartClientSettings.ServiceTimeout on the passed
            // service object, and it stays set after this call.
            service.Timeout = SmartClientSettings.ServiceTimeout * 5;
            string[] args = m_objectManagerParams.operationArguments;
            // More than three arguments request report settings, with the fourth as report code;
            // exactly three request variant values; fewer than three make the array access throw.
            ServerResult serverResult = args.Length > 3
                ? service.GetNewReportSettings(m_objectManagerParams.connectionString, args[0], args[1], args[2], args[3])
                : service.GetNewReportVariant(m_objectManagerParams.connectionString, args[0], args[1], args[2]);
            if (!serverResult.Success)
            {
                ClientLogger.Error("Ошибка на сервисе при получении настроек отчета. " + serverResult.LogMessage);
                return null;
            }
            // A successful result is cast to ServerQueryResult; missing or empty data returns
            // null, the same as a service error.
            byte[] data = ((ServerQueryResult)serverResult).Data as byte[];
            if (data == null || data.Length == 0)
                return null;
            // The service sends packed bytes, which UnPackData turns back into a DataSet.
            return Utils.UnPackData<DataSet>(data);
        }

        #endregion
    }
}
