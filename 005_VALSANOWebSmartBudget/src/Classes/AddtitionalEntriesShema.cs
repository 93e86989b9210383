/*
 * Holds the document additional-attribute schema as a DataSet and loads it either from a
 * serialized file cache or from the service. The constructor fills the manager parameters: the
 * connection string, a cache file path under the SCHEMES directory and a flag for forcing
 * download. GetFromFileCache and GetFromWebService both store their result in m_fields, and
 * ColumnsFields and RowsFields read from that same field. A loaded set with no tables is reset to
 * null. The cache loader logs any failure and returns null, while the service loader logs the
 * exception and rethrows it.
 */
using System;
using System.Data;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Класс, представляющий схему документа
    /// </summary>
    public class AddtitionalEntriesShema : IManagableObject
    {
        /// <summary>
        /// имя цепочки камподов для заполнения схемы документа
        /// </summary>
        private const string m_objCode = "DOCUMENTS_EXTRA_ATTR_EDIT";
        /// <summary>
        /// Семейство таблиц ксодержащих камподы
        /// </summary>
        private DataSet m_fields = null;
        // паарметры для закачки по объекта
        private readonly ObjectManagerParams m_managerParams;

        public ObjectManagerParams ManagerParams
        {
            get { return m_managerParams; }
        }

        /// <summary>
        /// Камподы
        /// </summary>
        public DataTable ColumnsFields
        {
            get
            {
                // Table 0 is never exposed; ColumnsFields needs at least two tables and RowsFields
                // at least three, so a two-table set yields columns but a null RowsFields.
                if (m_fields == null || m_fields.Tables.Count <= 1)
                {
                    return null;
                }
                return m_fields.Tables[1];
            }
        }

        public DataTable RowsFields
        {
            get
            {
                if (m_fields == null || m_fields.Tables.Count <= 2)
                {
                    return null;
                }
                return m_fields.Tables[2];
            }
        }

        public AddtitionalEntriesShema()
        {
            m_managerParams = new ObjectManagerParams();
            m_managerParams.connectionString = SmartClientSettings.ConnectionString;
            // The path is the SCHEMES directory joined to the file name with a backslash
            // separator.
            m_managerParams.fileName = String.Format("{0}\\schema_additional_entries.xml", Mapper.DirPath("SCHEMES"));
            m_managerParams.isDownloadForced = SmartClientSettings.ForceDocumentSchema;
        }

        /// <summary>
        /// Метод загружает схему из файла на диске
        /// </summary>
        public Object GetFromFileCache()
        {
            ClientLogger.Debug(String.Format("Пытаемся загрузить схему доп реквизитов из кэша [{0}].", m_managerParams.fileName));
            try
            {
                // The "as DataSet" cast turns a deserialized object of any other type into null,
                // which is then handled like an empty schema.
                m_fields = ObjectSerializer.Deserialize(m_managerParams.fileName, typeof(DataSet)) as DataSet;
                if (m_fields == null || m_fields.Tables.Count == 0)
                {
                    ClientLogger.Debug(String.Format("Схема пуста, возвращаем null."));
                    m_fields = null;
                    return null;
                }
                ClientLogger.Debug(String.Format("Схема загружена из кэша."));
                return m_fields;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(String.Format("Ошибка при загрузке схемы доп реквизитов из кэша, возвращаем null [{0}].", m_managerParams.fileName), ex);
                return null;
            }
        }

        public Object GetFromWebService(KSSmartService service)
        {
            ClientLogger.Debug("Пытаемся загрузить схему доп реквизитов через сервис.");
            try
            {
                ServerResult res = service.GetObjectFields(m_managerParams.connectionString, m_objCode);
                // On a failed service result m_fields is left as it was before the call.
                if (!res.Success)
                {
                    ClientLogger.Error("Ошибка на сервисе при получении схемы доп. реквизитов. "+res.LogMessage);
                    return null;
                }
                // The service returns the schema as packed bytes in the result's Data, and these
                // are unpacked into a DataSet.
                m_fields = Utils.UnPackData<DataSet>((res as ServerQueryResult).Data as byte[]);
                if (m_fields == null || m_fields.Tables.Count == 0)
                {
                    ClientLogger.Debug(String.Format("Схема пуста, возвращаем null."));
                    m_fields = null;
                    return null;
                }
                ClientLogger.Debug(String.Format("Схема доп реквизитов загружена через сервис."));
                return m_fields;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Exception при закачке схемы доп реквизитов.", ex);
                // Unlike the cache loader, this rethrows, so the caller sees service failures
                // instead of a null.
                throw;
            }
        }
    }
}
