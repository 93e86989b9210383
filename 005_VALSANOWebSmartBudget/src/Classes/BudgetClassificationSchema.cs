/*
 * Loads the budget classification schema as a DataSet and keeps the last good result in Fields. It
 * loads either from a local XML cache file or from the KSSmartService. The constructor fixes the
 * connection string, cache path and forced-download flag in ManagerParams, and both loaders write
 * the same m_fields field. A missing or table-less DataSet counts as no data: Fields is reset to
 * null and null is returned. A failed cache read is logged and reported as null, while a failure
 * in the service call is logged and rethrown.
 */
using System;
using System.Data;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.Interfaces;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Объект инкапсулирует всю работу по получению данных о схеме бюджетной классификации
    /// </summary>
    public sealed class BudgetClassificationSchema : IManagableObject
    {
        /// <summary>
        /// Null until a loader succeeds. A load that yields a DataSet with zero tables sets it back
        /// to null rather than keeping the empty set. If a loader throws, the previous value stays.
        /// </summary>
        private DataSet m_fields;
        private readonly KSCommon.ObjectManagerParams m_managerParams;

        #region Properties

        public DataSet Fields
        {
            get
            {
                return m_fields;
            }
        }

        #endregion

        /// <summary>
        /// Метод возвращает менеджера для схемы бюджетке классификации
        /// </summary>
        public BudgetClassificationSchema()
        {
            // The cache file is schema_bk.xml in the directory Mapper resolves for SCHEMES, joined
            // with a backslash, and ForceDocumentSchema becomes the forced-download flag.
            m_managerParams = new KSCommon.ObjectManagerParams
                                  {
                                      connectionString = KSCommon.SmartClientSettings.ConnectionString,
                                      fileName = string.Format("{0}\\schema_bk.xml", KSCommon.Mapper.DirPath("SCHEMES")),
                                      isDownloadForced = KSCommon.SmartClientSettings.ForceDocumentSchema
                                  };
        }

        #region IManagableObject Members

        public KSCommon.ObjectManagerParams ManagerParams
        {
            get
            {
                return m_managerParams;
            }
        }

        public object GetFromFileCache()
        {
            ClientLogger.Debug(string.Format("Пытаемся загрузить схему БК из кэша [{0}].", m_managerParams.fileName));
            try
            {
                // The 'as' cast turns a file that deserializes to some other type into null, which
                // then takes the empty-schema branch below.
                m_fields = ObjectSerializer.Deserialize(m_managerParams.fileName, typeof (DataSet)) as DataSet;
                if (m_fields == null || m_fields.Tables.Count == 0)
                {
                    ClientLogger.Debug("Схема пуста, возвращаем null.");
                    m_fields = null;
                    return null;
                }
                ClientLogger.Debug("Схема загружена из кэша.");
                return m_fields;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(
                    string.Format("Ошибка при загрузке схемы из кэша, возвращаем null [{0}].", m_managerParams.fileName), ex);
                return null;
            }
        }

        public object GetFromWebService(global::KSCommon.Services.KSSmartService service)
        {
            ClientLogger.Debug("Пытаемся загрузить схему БК через сервис.");
            try
            {
                var rs = service.GetBKFields(m_managerParams.connectionString);
                // On a failed response the service's LogMessage is added to the error log and null
                // is returned without touching m_fields.
                if (!rs.Success)
                {
                    VALSANO.Web.SmartBudget.KSBase.ClientLogger.Error("Ошибка на сервисе при получении схемы БК." + rs.LogMessage);
                    return null;
                }
                // Data is cast to byte[] and unpacked into a DataSet; an empty result is treated
                // the same way as in the cache loader.
                m_fields = Utils.UnPackData<DataSet>(rs.Data as byte[]);
                if (m_fields == null || m_fields.Tables.Count == 0)
                {
                    ClientLogger.Debug("Схема пуста, возвращаем null.");
                    m_fields = null;
                    return null;
                }
                ClientLogger.Debug(string.Format("Схема загружена через сервис."));
                return m_fields;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Exception при закачке схемы документа.", ex);
                throw;
            }
        }

        #endregion
    }
}
