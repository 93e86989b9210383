/*
 * Wraps the report web-service calls and a file cache behind one IManagableObject, so a generic
 * object manager can get report data or report settings as a DataSet. GetReportManager stores the
 * caller's ObjectManagerParams. GetFromWebService then picks the report-data call or the
 * report-settings call by how many operation arguments those params hold. Both calls check the
 * server result, take its byte payload and unpack it into a DataSet. The last DataSet obtained
 * from either source is kept in dsReport.
 */
using System.Data;

using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using KSCommon.Services;
using Allabex.Reports;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

namespace VALSANO.Web.SmartBudget.Classes
{
    //Report Manager - manager for reportdata
    public sealed class ReportManager:Interfaces.IManagableObject
    {
        /// <summary>
        /// Holds the DataSet from the most recent GetFromFileCache or GetFromWebService call; each
        /// call overwrites it, including with null.
        /// </summary>
        private DataSet dsReport;
        private ObjectManagerParams m_objectManagerParams;

        private ReportManager()
        { }

        /// <summary>
        /// The only way to build an instance, since the constructor is private. The params are
        /// stored as given, and every Get method reads the file name, connection string and
        /// operation arguments from them.
        /// </summary>
        public static ReportManager GetReportManager(ObjectManagerParams objectManagerParams)
        {
             
            ReportManager manager = new ReportManager();
            manager.m_objectManagerParams = objectManagerParams;
            return manager;


        }

        #region IManagableObject Members

        public object GetFromFileCache()
        {
            // The 'as' cast gives null when the deserialized object is not a DataSet, so callers
            // receive null rather than an exception in that case.
            dsReport = VALSANO.Web.SmartBudget.KSPrimary.ObjectSerializer.Deserialize(m_objectManagerParams.fileName, typeof(DataSet)) as DataSet;
            return dsReport;
           
        }

        /// <summary>
        /// Needs operationArguments to hold at least 14 entries, because indices 0 to 13 are passed
        /// in order to GetReportData; a shorter array throws IndexOutOfRangeException. The timeout
        /// is 20 times the configured service timeout.
        /// </summary>
        public DataSet GetFromWebServiceReportData(global::KSCommon.Services.KSSmartService service)
        {
            service.Timeout = SmartClientSettings.ServiceTimeout * 20;
            ServerResult serverResult = service.GetReportData(m_objectManagerParams.operationArguments[0],
                                                                m_objectManagerParams.operationArguments[1],
                                                                m_objectManagerParams.operationArguments[2],
                                                                m_objectManagerParams.operationArguments[3],
                                                                m_objectManagerParams.operationArguments[4],
                                                                m_objectManagerParams.operationArguments[5],
                                                                m_objectManagerParams.operationArguments[6],
                                                               m_objectManagerParams.operationArguments[7],
                                                               m_objectManagerParams.operationArguments[8],
                                                               m_objectManagerParams.operationArguments[9],
                                                               m_objectManagerParams.operationArguments[10],
                                                               m_objectManagerParams.operationArguments[11],
                                                                 m_objectManagerParams.operationArguments[12],
                                                                 m_objectManagerParams.operationArguments[13]);
            // A failed server result is logged with the server's log message and turned into null,
            // so callers only test for null.
            if (!serverResult.Success)
            {
                ClientLogger.Error("Ошибка на сервисе при получении отчета. " + serverResult.LogMessage);
                return null;
            }

            // Assumes the result is a ServerQueryResult. A missing or zero-length payload also
            // yields null instead of an empty DataSet.
            byte[] objData = ((ServerQueryResult)serverResult).Data as byte[];
            if ((objData == null) || (objData.Length == 0))
            {
                return null;
            }
            return VALSANO.Web.SmartBudget.KSBase.Utils.UnPackData<DataSet>(objData);
            
        }

        /// <summary>
        /// Uses the connection string plus operationArguments 0 to 2, with a timeout 5 times the
        /// configured one. The failure and empty-payload handling is the same as for report data.
        /// </summary>
        public DataSet GetFromWebServiceReportSettings(global::KSCommon.Services.KSSmartService service)
        {
            service.Timeout = SmartClientSettings.ServiceTimeout * 5;

            ServerResult serverResult = service.GetReportSettings(m_objectManagerParams.connectionString, m_objectManagerParams.operationArguments[0],
                                                                m_objectManagerParams.operationArguments[1],
                                                                m_objectManagerParams.operationArguments[2]);
            if (!serverResult.Success)
            {
                ClientLogger.Error("Ошибка на сервисе при получении отчета. " + serverResult.LogMessage);
                return null;
            }

            byte[] objData = ((ServerQueryResult)serverResult).Data as byte[];
            if ((objData == null) || (objData.Length == 0))
            {
                return null;
            }
            return VALSANO.Web.SmartBudget.KSBase.Utils.UnPackData<DataSet>(objData);
            
           
        }

        public object GetFromWebService(global::KSCommon.Services.KSSmartService service)
        {

            // With 14 arguments, as ReportClass.createParams builds them, the report-data call
            // runs. With 3 or fewer the settings call runs, and it reads indices 0 to 2, so it
            // needs exactly 3.
            if (m_objectManagerParams.operationArguments.Length > 3)
            {
                dsReport=GetFromWebServiceReportData(service);
            }
            else
            {
                dsReport=GetFromWebServiceReportSettings(service);
            }
            return dsReport;
        
        }

        public ObjectManagerParams ManagerParams
        {
            get
            {
                return m_objectManagerParams;
            }
        }

        #endregion
    }
}
