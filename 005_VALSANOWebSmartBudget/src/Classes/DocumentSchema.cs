/*
 * Holds the schema of one document type: the manager parameters that say where it is cached and
 * which code to ask the service for, and the values restored from a SchemaTransferObject.
 * PrepareSchema only fills those parameters; no schema data is read until GetFromFileCache or
 * GetFromWebService obtains a transfer object and passes it to RestoreDocumentSchema.
 * RestoreDocumentSchema then fills the object properties, the field tables with the 'property'
 * settings, the values schema and the table schemas. The properties then expose the restored data,
 * and GetFieldMaxLength reads column lengths from the table schemas.
 */
using System;
using System.Data;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Класс, создающий схему документа на основе SchemaTransferObject с сервера
    /// </summary>
    public sealed class DocumentSchema : IManagableObject, IDocumentSchema
    {
        #region OpenCode, CloseCode

        /// <summary>
        /// Свойства формы
        /// </summary>
        public PropertiesOfForm Properties
        {
            // Stays null until RestoreObjectFields finds a 'property' table with PROP_CODE and
            // VALUE columns; after that it is a PropertiesOfForm even if no ATTRIBUTES row exists.
            get { return m_properties; }
        }

        /// <summary>
        /// Код операции для закрытия документа
        /// </summary>
        public string CloseCode
        {
            get { return m_closeCode; }
            set { m_closeCode = value; }
        }

        /// <summary>
        /// Код операции для открытия документа
        /// </summary>
        public string OpenCode
        {
            get { return m_openCode; }
            set { m_openCode = value; }
        }

        /// <summary>
        /// Текст запроса для присоединения значков
        /// </summary>
        public string SelectRecordsMethodSQL
        {
            get { return m_selectRecordsMethodSQL; }
            set { m_selectRecordsMethodSQL = value; }
        }

        #endregion

        #region ObjectProperties, ObjectClass

        /// <summary>
        /// Текст запроса удаления документа
        /// </summary>
        public string RemoveObjectMethodSQL
        {
            get { return m_RemoveObjectMethodSql ; }
            set { m_RemoveObjectMethodSql  = value; }
        }
        /// <summary>
        /// Класс объекта
        /// </summary>
        public string ObjectClass
        {
            get { return m_objectClass; }
            set { m_objectClass = value; }
        }

        /// <summary>
        /// Свойства объекта
        /// </summary>
        public ObjectProperties ObjectProperties
        {
            get { return m_objectProperties; }
            set { m_objectProperties = value; }
        }

        #endregion

        #region ViewFields, EditFields, ObjectAccess

        /// <summary>
        /// Таблица полей, которые должны заполняться/выводиться на экран
        /// </summary>
        public DataTable ViewFields
        {
            // The first table of the restored ObjectFields set holds the view fields; null is
            // returned when no fields were restored or the set has no tables.
            get
            {
                if (m_fields == null ||
                    m_fields.Tables.Count <= 0)
                    return null;
                return m_fields.Tables[0];
            }
        }

        /// <summary>
        /// Таблица редактируемых полей
        /// </summary>
        public DataTable EditFields
        {
            // The second table of the same set holds the editable fields, so null is returned
            // unless the set has at least two tables.
            get
            {
                if (m_fields == null || 
                    m_fields.Tables.Count <= 1)
                    return null;
                return m_fields.Tables[1];
            }
        }

        /// <summary>
        /// Доступ к объекту
        /// </summary>
        public short ObjectAccess
        {
            // Zero unless an OBJ_ACCESS row was found and its value parsed as a short.
            get { return m_objectAccess; }
        }

        #endregion

        #region ValuesSchema, EditFields, SettingsCollection, GridSettings

        /// <summary>
        /// Схема, описывающая структуру значения и типы колонок в ней
        /// </summary>
        public DataSet ValuesSchema
        {
            get { return m_valuesSchema; }
            set { m_valuesSchema = value; }
        }

        /// <summary>
        /// Набор определенных свойств, загруженных из базы
        /// </summary>
        public SettingsCollection SettingsCollection
        {
            get { return m_settingsCollection; }
        }

        /// <summary>
        /// Настройки грида
        /// </summary>
        public GridSettings GridSettings
        {
            get { return m_gridSettings; }
        }

        /// <summary>
        /// Схема базы
        /// </summary>
        public TableSchemaCollection TableSchemas
        {
            get { return m_tableSchemas; }
            set { m_tableSchemas = value; }
        }

        /// <summary>
        /// Признак использования нумератора для документа.
        /// </summary>
        public bool UseAutoNumeration
        {
            get { return m_useAutoNumeration; }
        }

        // Признак схемы первичного документа
        public bool IsPrimaryDocumentSchema
        {
            // False when properties were not restored or the code is empty; otherwise the code is
            // compared with PRIMARY_SCHEMA_CODE ignoring case, so a code differing only in letter
            // case also counts as primary.
            get
            {
                if ((ObjectProperties == null) ||
                    Misc.IsStringEmpty(ObjectProperties.Code))
                {
                    return false;
                }
                return ObjectProperties.Code.Equals(PRIMARY_SCHEMA_CODE, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        #endregion
        #region Constructors & Loading

        /// <summary>
        /// Gives an empty ObjectManagerParams so ManagerParams is never null for a schema built by
        /// GetEmptySchema.
        /// </summary>
        private DocumentSchema()
        {
            m_managerParams = new ObjectManagerParams();
        }

        /// <summary>
        /// Возвращает пустую схему document. Будут отображаться
        /// только значки на документы.
        /// </summary>
        public static DocumentSchema GetEmptySchema()
        {
            // The empty schema carries no file name or object code, and every restored property
            // stays at its default.
            return new DocumentSchema();
        }

        /// <summary>
        /// Готовит схему документа. 
        /// Сначала производится попытка загрузить схему с диска.
        /// Если схема не обнаружена - она загружается с сервиса в файл на диск.
        /// </summary>
        /// <param name="objectCode">Код схемы объекта</param>
        public static DocumentSchema PrepareSchema(string objectCode)
        {
            return PrepareSchema(objectCode, false);
        }

        /// <summary>
        /// Готовит схему документа. 
        /// Сначала производится попытка загрузить схему с диска.
        /// Если схема не обнаружена - она загружается с сервиса в файл на диск.
        /// </summary>
        /// <param name="objectCode">Код схемы объекта</param>
        /// <param name="forceDownload">Признак того, что схему нужно скачать заново(выше - глубже..тогда либо загружаем с диска либо с сервиса)</param>
        public static DocumentSchema PrepareSchema(string objectCode, bool forceDownload)
        {
            // An empty code yields null without building parameters. Otherwise the cache file is
            // the SCHEMES directory plus "schema_<code>.xml" (code "ABC" gives
            // "<dir>\schema_ABC.xml"), and the code goes into operationArguments[0], which
            // GetFromWebService sends to the service. The returned object holds only these
            // parameters.
            if (Misc.IsStringEmpty(objectCode))
            {
                ClientLogger.Debug("Код объекта при получении схемы пуст, возвращаем null.");
                return null;
            }

            // инициализируем ManagerParams
            ObjectManagerParams managerParams = new ObjectManagerParams()
                                                    {
                                                        connectionString = SmartClientSettings.ConnectionString,
                                                        fileName = string.Format(@"{0}\schema_{1}.xml", Mapper.DirPath("SCHEMES"), objectCode),
                                                        isDownloadForced = forceDownload,
                                                        operationArguments = new string[] {objectCode, null}
                                                    };
            // создаем объект схемы
            return new DocumentSchema {m_managerParams = managerParams};
        }

        /// <summary>
        /// Восстанавливает схему документа из полученного объекта
        /// </summary>
        /// <param name="schemaTransferObject">Объект, содержащий saved схему документа</param>
        private void RestoreDocumentSchema(SchemaTransferObject schemaTransferObject)
        {
            // A null transfer object leaves every property as it was before the call.
            ClientLogger.Debug("Восстановление схемы документа");
            if (schemaTransferObject == null)
            {
                ClientLogger.Error(
                    "Объект передачи SchemaTransferObject == null. Восстановление невозможно.");
                return;
            }

            // Each step below reads its own part of the transfer object, so a missing part only
            // leaves its own property null or unchanged.
            ObjectProperties = RestoreObjectProperties(schemaTransferObject);
            RestoreObjectFields(schemaTransferObject);
            ValuesSchema = RestoreValuesSchema(schemaTransferObject);
            TableSchemas = RestoreTableSchemas(schemaTransferObject);
        }

        /// <summary>
        /// Возвращает схему значений документа
        /// </summary>
        private static DataSet RestoreValuesSchema(SchemaTransferObject schemaTransferObject)
        {
            // The DocumentValues set is returned as is; the same set is also used by
            // RestoreTableSchemas to name the schema tables.
            ClientLogger.Debug(
                "Восстанавливаем схему значений документа");
            if (schemaTransferObject.DocumentValues == null)
            {
                ClientLogger.Error(
                    "Значения объекта SchemaTransferObject.DocumentValues == null. Восстановление не возможно");
                return null;
            }
            ClientLogger.Debug(
                "Восстановили схему значений документа");

            return schemaTransferObject.DocumentValues;
        }

        /// <summary>
        /// Создает поля объекта
        /// </summary>
        private void RestoreObjectFields(SchemaTransferObject schemaTransferObject)
        {
            // Reads the field tables and then picks single settings out of the 'property' table by
            // PROP_CODE, taking VALUE from the first matching row of each filter.
            ClientLogger.Debug("Восстановление полей объекта");
            //  Поля объекта
            if (schemaTransferObject.ObjectFields == null)
            {
                ClientLogger.Error(
                    "Поля объекта SchemaTransferObject.ObjectFields == null. Восстановление не возможно");
                m_fields = null;
                return;
            }
            // The field set is kept even when the checks below fail, so ViewFields and EditFields
            // still work without a 'property' table.
            m_fields = schemaTransferObject.ObjectFields;

            // When this check or the column check fails, OpenCode, CloseCode, ObjectClass, the
            // settings, Properties and GridSettings keep their previous values, which are null for
            // a new schema.
            if (! schemaTransferObject.ObjectFields.Tables.Contains("property"))
            {
                ClientLogger.Error(
                    "Поля объекта не содержат таблицы 'property'. Восстановление OPEN_CODE, CLOSE_CODE, SRMS, CLASS не возможно");
                return;
            }

            if (!schemaTransferObject.ObjectFields.Tables["property"].Columns.Contains("PROP_CODE") ||
                !schemaTransferObject.ObjectFields.Tables["property"].Columns.Contains("VALUE"))
            {
                ClientLogger.Error(
                    "Таблица 'property' не содержит полей PROP_CODE и VALUE. Восстановление OPEN_CODE, CLOSE_CODE, SRMS, CLASS не возможно");
                return;
            }

            // One view is reused: each RowFilter replaces the previous one, and a code with no row
            // leaves its property unchanged.
            DataView dataView = schemaTransferObject.ObjectFields.Tables["property"].DefaultView;
            // Код операции для открытия объекта/документа
            dataView.RowFilter = "PROP_CODE = 'OPEN_CODE'";
            if (dataView.Count > 0)
                OpenCode = dataView[0]["VALUE"].ToString();

            // Код операции для закрытия объекта/документа
            dataView.RowFilter = "PROP_CODE = 'CLOSE_CODE'";
            if (dataView.Count > 0)
                CloseCode = dataView[0]["VALUE"].ToString();

            // Код SQL запроса для присоединения значков
            dataView.RowFilter = "PROP_CODE = 'SELECT_RECORDS_METHOD_SQL'";
            if (dataView.Count > 0)
                SelectRecordsMethodSQL = dataView[0]["VALUE"].ToString();

            dataView.RowFilter = "PROP_CODE = 'REMOVE_OBJECT_METHOD_SQL'";
            if (dataView.Count > 0)
                RemoveObjectMethodSQL  = dataView[0]["VALUE"].ToString();

            // Класс формы
            dataView.RowFilter = "PROP_CODE = 'CLASS'";
            if (dataView.Count > 0)
                ObjectClass = dataView[0]["VALUE"].ToString();

            // Тип формы(ордер или обыкновенный документ)
            dataView.RowFilter = "PROP_CODE = 'DOCUMENT_TYPE'";

            // Тип доступа к объекту
            dataView.RowFilter = "PROP_CODE = 'OBJ_ACCESS'";
            // TryParse writes into the field directly, so a value that is not a short, such as
            // "abc", sets access to 0, while "3" sets 3.
            if (dataView.Count > 0)
                short.TryParse(dataView[0]["VALUE"].ToString(), out m_objectAccess);
            
            // Используемые типы счетов получателей
            dataView.RowFilter = "PROP_CODE = 'used_acc_type'";
            // These settings are stored by code with a readable caption; a setting is added only
            // when its row exists.
            if (dataView.Count > 0)
                SettingsCollection.Add("used_acc_type","Используемые типы счетов получателей", dataView[0]["VALUE"].ToString());

            // Используемые типы счетов отправителей
            dataView.RowFilter = "PROP_CODE = 'used_acc_type_sender'";
            if (dataView.Count > 0)
                SettingsCollection.Add("used_acc_type_sender","Используемые типы счетов отправителей", dataView[0]["VALUE"].ToString());
            
            // Используемые типы корреспондентов получателей
            dataView.RowFilter = "PROP_CODE = 'use_type_corr'";
            if (dataView.Count > 0)
                SettingsCollection.Add("use_type_corr","Используемые типы корреспондентов получателей", dataView[0]["VALUE"].ToString());

            // Используемые типы корреспондентов отправителей
            dataView.RowFilter = "PROP_CODE = 'use_corr_type_sender'";
            if (dataView.Count > 0)
                SettingsCollection.Add("use_corr_type_sender","Используемые типы корреспондентов отправителей", dataView[0]["VALUE"].ToString());

            // Используемые типы корреспондентов - учреждений
            dataView.RowFilter = "PROP_CODE = 'use_type_corr_uchr'";
            if (dataView.Count > 0)
                SettingsCollection.Add("use_type_corr_uchr", "Используемые типы корреспондентов - учреждения", dataView[0]["VALUE"].ToString());

            // Владелец формы
            dataView.RowFilter = "PROP_CODE = 'ATTRIBUTES'";
            // A new PropertiesOfForm is created on every restore; it is filled only when an
            // ATTRIBUTES row exists and its value is not DBNull.
            m_properties = new PropertiesOfForm();
            if ((dataView.Count > 0) && (dataView[0]["VALUE"] != DBNull.Value))     
                m_properties.InitFromString(dataView[0]["VALUE"].ToString());       
            
            // Настройки грида
            dataView.RowFilter = "PROP_CODE = 'GRID_SETTINGS'";
            // Without a GRID_SETTINGS row a default GridSettings is created, so GridSettings is
            // not null after this point.
            if (dataView.Count > 0)
                m_gridSettings = new GridSettings(dataView[0]["VALUE"].ToString());
            else
                m_gridSettings = new GridSettings();

            // Используемые типы корреспондентов - поставщиков
            dataView.RowFilter = "PROP_CODE = 'use_type_corr_post'";
            if (dataView.Count > 0)
                SettingsCollection.Add("use_type_corr_post", "Используемые типы корреспондентов - поставщиков", dataView[0]["VALUE"].ToString());

            // Используемые типы счетов - учреждений
            dataView.RowFilter = "PROP_CODE = 'use_type_acc_uchr'";
            if (dataView.Count > 0)
                SettingsCollection.Add("use_type_acc_uchr", "Используемые типы счетов - учреждений", dataView[0]["VALUE"].ToString());
            
            ClientLogger.Debug("Восстановили поля объекта");
        }

        /// <summary>
        /// Builds ObjectProperties from the first row of the first table only; null is returned
        /// when there is no table or no row.
        /// </summary>
        private static ObjectProperties RestoreObjectProperties(SchemaTransferObject schemaTransferObject)
        {
            ClientLogger.Debug("Восстановление свойств объекта.");
            if (schemaTransferObject.ObjectProperties == null)
            {
                ClientLogger.Error(
                    "Cвойства объекта SchemaTransferObject.ObjectProperties == null. Восстановление невозможно");
                return null;
            }
            if (schemaTransferObject.ObjectProperties.Tables.Count<1 ||
                schemaTransferObject.ObjectProperties.Tables[0].Rows.Count < 1)
            {
                ClientLogger.Error(
                    "SchemaTransferObject.ObjectProperties не содержит таблиц или строк в первой таблице. Восстановление не возможно");
                return null;
            }
            ObjectProperties objectProperties = new ObjectProperties();

            DataRow objectPropertiesRow = schemaTransferObject.ObjectProperties.Tables[0].Rows[0];

            // A missing column is only logged here; the DataRow indexer below then throws for that
            // column name, which ends the restore with an exception.
            if (!schemaTransferObject.ObjectProperties.Tables[0].Columns.Contains("LINK"))
                ClientLogger.Warn("Отсутствует колонка LINK");

            if (!schemaTransferObject.ObjectProperties.Tables[0].Columns.Contains("CODE"))
                ClientLogger.Warn("Отсутствует колонка CODE");

            if (!schemaTransferObject.ObjectProperties.Tables[0].Columns.Contains("NAME"))
                ClientLogger.Warn("Отсутствует колонка NAME");

            // ToString turns DBNull into an empty string, so a null code reads as empty and
            // IsPrimaryDocumentSchema then returns false.
            objectProperties.Link = objectPropertiesRow["LINK"].ToString();
            objectProperties.Code = objectPropertiesRow["CODE"].ToString();
            objectProperties.Name = objectPropertiesRow["NAME"].ToString();
            ClientLogger.Debug("Свойства объекта восстановлены");
        return objectProperties;
        }

        /// <summary>
        /// Восстанавливает описание таблиц объекта
        /// </summary>
        private static TableSchemaCollection RestoreTableSchemas(SchemaTransferObject schemaTransferObject)
        {
            // Both sets are needed because the schema tables get their names from the value tables
            // by position.
            if (schemaTransferObject.SchemaTables == null)
            {
                ClientLogger.Error(
                    "Таблицы схемы schemaTransferObject.SchemaTables == null. Восстановление типов полей не возможно");
                return null;
            }
            if (schemaTransferObject.DocumentValues == null)
            {
                ClientLogger.Error(
                    "Значения объекта schemaTransferObject.DocumentValues == null. Восстановление типов полей будет пропущено");
                return null;
            }
            // Equal table counts are required so that each schema table has a value table at the
            // same index.
            if (schemaTransferObject.DocumentValues.Tables.Count != schemaTransferObject.SchemaTables.Tables.Count)
            {
                ClientLogger.Error(
                    string.Format("Не совпадает количество таблиц значений и таблиц схем, schemaTransferObject.DocumentValues.Tables.Count == {0}, schemaTransferObject.SchemaTables.Tables.Count == {1}. Восстановление невозможно", schemaTransferObject.DocumentValues.Tables.Count, schemaTransferObject.SchemaTables.Tables.Count));
                return null;
            }
            //Если сохранить объект DataSet в SchemaTransferObject, то при восстановлении
            //имена таблиц в схемах будут потеряны. Поэтому подробно.
            for (int i = 0; i < schemaTransferObject.DocumentValues.Tables.Count; i++)
            {
                // Renames by index: if the value tables are "doc" and "rows", schema table 0
                // becomes "doc" and table 1 becomes "rows", so TableSchemaCollection can be looked
                // up by the document's table names.
                schemaTransferObject.SchemaTables.Tables[i].TableName = schemaTransferObject.DocumentValues.Tables[i].TableName;
            }
            return new TableSchemaCollection(schemaTransferObject.SchemaTables);
        }
        #endregion

        #region PublicMethods

        /// <summary>
        /// Возвращает максимальную длину поля.
        /// </summary>
        /// <param name="tableName">Название таблицы бд</param>
        /// <param name="tableColumn">Название поля (колонки) бд</param>
        /// <returns>Максимальную допустимую длину поля</returns>
        public int GetFieldMaxLength(string tableName, string tableColumn)
        {
            // Any exception, from a missing table or column in the lookup or from a null type, is
            // caught below and reported as -1.
            try
            {
                string fieldType = TableSchemas[tableName][tableColumn];
                // Only varchar types have a length here; any other type, such as "int", returns 0.
                if (!fieldType.ToLower().StartsWith("varchar"))
                {
                    return 0;
                }
                // The text after the first seven characters is trimmed of parentheses and spaces:
                // "varchar(50)" gives "(50)", then "50", then 50; a bare "varchar" gives an empty
                // string, TryParse fails and 0 is returned.
                char[] charsToTrim = { '(', ')', ' ' };
                //7 - это длина строки "varchar", если не с чем сравнивать, далее принудительное преобразование к типу int
                string length = fieldType.Substring(7).Trim(charsToTrim);
                int maxLen;
                int.TryParse(length, out maxLen);
                return maxLen;
            }
            catch (Exception ex)
            {
                // -1 tells the caller the length could not be determined, unlike 0, which means
                // the type has no varchar length.
                ClientLogger.Error("Ошибка получения MaxLength", ex);
                return -1;
            }
        }
        #endregion
        #region IManagerableObject Members
        /// <summary>
        /// Получает параметры менеджера
        /// </summary>
        public ObjectManagerParams ManagerParams
        {
            // The same parameter object is reused by both load methods, and GetFromWebService
            // writes the failed server result into it.
            get { return m_managerParams; }
        }

        /// <summary>
        /// Загружает схему из файла на диске. Если схему загрузить с диска не удается
        /// или не найден файл - схема будет загружена с сервиса и сохранена на диск.
        /// </summary>
        /// <returns>Объект схемы документа.</returns>
        public object GetFromFileCache()
        {
            // The file name comes from PrepareSchema; on an empty schema it is null and
            // deserialization fails into the catch below.
            ClientLogger.Debug(string.Format("Пытаемся загрузить схему документа из кэша [{0}].",
                      m_managerParams.fileName));
            // Deserialization, a wrong type and the restore itself are all inside the try, so any
            // of them yields null instead of an exception.
            try
            {
                // пытаемся получить с диска
                SchemaTransferObject schemaTransferObject =
                    ObjectSerializer.Deserialize(m_managerParams.fileName, typeof (SchemaTransferObject)) as
                    SchemaTransferObject;

                ClientLogger.Debug(string.Format("Схема загружена из кэша."));

                // The "as" cast gives null when the file holds another type; in that case nothing
                // is restored.
                if (schemaTransferObject == null)
                {
                    ClientLogger.Debug(string.Format("Схема загружена, но пустА, возвращаем null."));
                    return null;
                }

                // Восстанавливаем объект схемы
                RestoreDocumentSchema(schemaTransferObject);
                // возвращаем схему                
                return schemaTransferObject;
            }
            catch (Exception ex)
            {
                // Returning null rather than throwing lets the caller see that the cache could not
                // be used.
                ClientLogger.Error(string.Format("Ошибка при загрузке схемы из кэша, возвращаем null [{0}].",
                          m_managerParams.fileName), ex);
                return null;
            }
        }

        /// <summary>
        /// Загружает схему с web сервиса(сервера) и сохраняет полученные результаты в файл.
        /// </summary>
        /// <param name="service">Web service используемый для загрузки схемы.</param>
        /// <returns>Объект схемы документа.</returns>
        public object GetFromWebService(KSSmartService service)
        {
            // The code from operationArguments[0] is the object code given to PrepareSchema.
            ClientLogger.Debug(string.Format("Пытаемся загрузить схему через сервис [{0}].",
                      m_managerParams.operationArguments[0]));
            try
            {
                // пытаемся получить с сервера
                ServerResult result =
                    service.GetDocumentSchema(m_managerParams.connectionString, m_managerParams.operationArguments[0]);

                // On a service failure the result is stored in ManagerParams.Result so that
                // CommonUtils.ShowErrMsg for an IManagableObject can show its user message later.
                if (!result.Success)
                {
                    // если не получилось сообщаем об этом
                    ClientLogger.Error("Ошибка на сервисе при получении схемы документа." + result.LogMessage);
                    m_managerParams.Result = result;
                    return null;
                }

                // A successful result is expected to be a ServerQueryResult whose Data is a packed
                // byte array; anything else throws and reaches the catch below.
                SchemaTransferObject schema =
                    Utils.UnPackData<SchemaTransferObject>((result as ServerQueryResult).Data as byte[]);

                // Восстанавливаем объект схемы
                RestoreDocumentSchema(schema);

                // The transfer object is returned after this schema has been restored from it.
                return schema;
            }
            catch (Exception ex)
            {
                // Unlike GetFromFileCache, errors here are logged and rethrown to the caller.
                ClientLogger.Error(string.Format( "Ошибка при загрузке схемы документа {0}",m_managerParams.operationArguments[0]), ex);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Schema code that IsPrimaryDocumentSchema compares against, ignoring case.
        /// </summary>
        public const string PRIMARY_SCHEMA_CODE = "DOCUMENT_MODE_PRIMARY_IMAGE";

        #region Fields

        /// <summary>
        /// Restored ObjectFields set: table 0 is view fields, table 1 is editable fields, and a
        /// table named 'property' holds the settings read by RestoreObjectFields.
        /// </summary>
        private DataSet m_fields;

        private PropertiesOfForm m_properties;
        private string m_closeCode;
        private string m_openCode;
        private string m_selectRecordsMethodSQL;
        /// <summary>
        /// Starts as an empty string, so RemoveObjectMethodSQL is not null even when no
        /// REMOVE_OBJECT_METHOD_SQL row exists.
        /// </summary>
        private string m_RemoveObjectMethodSql = "";
        private string m_objectClass;
        private ObjectProperties m_objectProperties;
        private short m_objectAccess;

        private DataSet m_valuesSchema;
        /// <summary>
        /// Created once with the schema; RestoreObjectFields adds to it on each restore.
        /// </summary>
        private readonly SettingsCollection m_settingsCollection = new SettingsCollection();
        private GridSettings m_gridSettings;

        private TableSchemaCollection m_tableSchemas;
        private readonly bool m_useAutoNumeration;
        /// <summary>
        /// Replaced by PrepareSchema's object initializer after the constructor has set a default.
        /// </summary>
        private ObjectManagerParams m_managerParams;

        #endregion
    
    }
}
