/*
 * Loads a reference dictionary into a DataSet, filters its first table for a document input
 * control, and reads the chosen row's values back out. The data comes from an XML file in a local
 * cache folder. When a download is forced, the server first prepares zipped view and edit files,
 * which are unpacked into that folder, and then the schema and the file are loaded. InitDictionary
 * merges locally stored records, hooks the control's Changed event and builds one RowFilter from
 * settings, DictionaryAddParameter, client conditions, custom text and control text. Static
 * members cache, list and synchronize cached dictionaries against server change stamps.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.ComponentModel;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using KSCommon.Services;
using System.Security.Cryptography;

#endregion Using directives

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Обертка для объекта DataSet который хранит в себе словарь и 
    /// параметры по которым этот словарь отфильтрован
    /// </summary>
    public class Dictionary : IManagableObject, IFieldsSchema
    {

        /// <summary>
        /// Наименование секции справочников в конфигурационном файле приложения
        /// </summary>
        public const string DICTIONARIES_PATH = "DICTIONARIES";

        /// <summary>
        /// Окно индикации действия синхронизации
        /// </summary>
        private static FormMessage m_messageForm;

        /// <summary>
        /// Результат синхронизации справочников
        /// </summary>
        private static bool m_synchronizeResult;

        /// <summary>
        /// Данные обновления справочников
        /// </summary>
        private static DataSet m_synchronizeData;

        /// <summary>
        /// Изменения кэшированных справочников
        /// </summary>
        private static DataSet m_changesData;

        /// <summary>
        /// Максимальный штамп обновления справочников
        /// </summary>
        private static long m_maxStamp;

        /// <summary>
        /// Признак изменения связанного контрола
        /// </summary>
        private bool m_controlChanged;

        /// <summary>
        /// Характеристики вызова справочника
        /// </summary>
        private readonly DictionaryCallParametres m_callParams;

        /// <summary>
        /// Наименования колонок, которые будут выбраны из словаря
        /// </summary>
        private string[] m_fieldList = null;

        /// <summary>
        /// Операторы которыми может быть разделена пользовательская строка фильтрации
        /// </summary>
        private readonly string[] m_filterOperators = { "and", "or" };

        /// <summary>
        /// Элемент ввода, который контролирует фильтрацию словаря
        /// </summary>
        private readonly IControl m_control;

        /// <summary>
        /// Статус словаря. Не проинициализирван, проинициализирован
        /// </summary>
        private DictionaryStatus m_dictionaryStatus;

        /// <summary>
        /// Просмотровая модель данных словаря
        /// </summary>
        private DataSet m_dictionaryViewData;

        /// <summary>
        /// Словарь был обновлен
        /// </summary>
        public event AsyncCompletedHandler Updated = null;

        /// <summary>
        /// Если последний раз при вызове словаря была нажат не двойной клик (кнопка ввод), то
        /// словарь показывается без выставленных линков
        /// </summary>
        private readonly bool m_notDoubleClickProcessed;

        /// <summary>
        /// Указывает, что справочник фильтруема по тексту из контрола 
        /// (используется при вызове справочников исполнителей и предоставивших по ТСЗП)
        /// </summary>
        private bool m_filtered;

        /// <summary>
        /// Строка пользовательского фильтра
        /// </summary>
        private string m_customFilter = "";

        /// <summary>
        /// Маркер выделения текущей записи в справочнике
        /// </summary>
        private bool m_markerEnabled = true;

        /// <summary>
        /// Код справочника
        /// </summary>
        private readonly string m_dictionaryCode = "";

        /// <summary>
        /// Отображаемая строка в контроле, если была выбрана запись
        /// </summary>
        private string m_displayString = "";

        /// <summary>
        /// пк c+взятые значения колонок из справочника. Совпадают с местом расположения колонки в выбранном справочнике. Если
        /// колонки с указанным свойством не существует - возвращается пустая строка
        /// </summary>
        private string[] m_values = null;

        /// <summary>
        /// c+взятые значения колонок из справочника. Идентифицируются по имени c , каждый из которых 
        /// может содержать нескольок значений 
        /// </summary>
        private string[][] m_multivalues = null;

        /// <summary>
        /// начение которое надо показать если справочник был запущен так, что никаких записей не выбрано и 
        /// если при этом 
        /// </summary>
        private StringDictionary m_cachedValue = null;

        /// <summary>
        /// Управление текстом контрола
        /// </summary>
        private string m_controlText = "";

        /// <summary>
        /// Признак маркера выбранной записи
        /// </summary>
        public bool MarkerEnabled
        {
            get { return m_markerEnabled; }
            set { m_markerEnabled = value; }
        }
           
        /// <summary>
        /// Параметры вызова
        /// </summary>
        public DictionaryCallParametres CallParams
        {
            get { return m_callParams; }
        }

        /// <summary>
        /// Наименования колонок, которые будут выбраны из словаря.
        /// Если не установлены параметры вызова возвращается заранее сохраненное значение.
        /// </summary>
        public string[] FieldList
        {
            get
            {
                // Call parameters win when their DictionaryFields is not empty. The comma list is
                // split and each name trimmed, so "CODE, NAME" yields ["CODE","NAME"]. The
                // setter's value is returned only when there are no call parameters or their field
                // list is empty.
                return m_callParams != null && !Misc.IsStringEmpty(m_callParams.DictionaryFields)
                           ? ((new List<string>(m_callParams.DictionaryFields.Split(',')))
                              .ConvertAll(s => s.Trim()))
                           .ToArray()
                           : m_fieldList;
            }
            set
            {
                m_fieldList = value;
            }
        }

        #region Public properties

        /// <summary>
        /// Свойство, которое показывает, было ли было произведено закрытие словаря двойным кликом
        /// </summary>
        public bool NotDoubleClickProcessed
        {
            get { return m_notDoubleClickProcessed; }
        }
        /// <summary>
        /// Управляющий элемент ввода
        /// </summary>
        public IControl Control
        {
            get { return m_control; }
        }

        /// <summary>
        /// Cтатус словаря
        /// </summary>
        public DictionaryStatus Status
        {
            get { return m_dictionaryStatus; }
        }

        /// <summary>
        /// Просмотровая моедль данных словаря
        /// </summary>
        public DataSet DictionaryViewData
        {
            get { return m_dictionaryViewData; }
            set { m_dictionaryViewData = value; }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so only these two exact codes count as
        /// correspondent dictionaries for local records and LocalDictionaryType.
        /// </summary>
        private bool IsCorrespondentDictionary
        {
            get
            {
                return string.Equals(m_dictionaryCode, "DICTIONARY_ACCOUNT_CORR_OFK") ||
                string.Equals(m_dictionaryCode, "DICTIONARY_ACCOUNT");
            }
        }

        private bool IsBankDictionary
        {
            get
            {
                return string.Equals(m_dictionaryCode, "DICTIONARY_BANK");
            }
        }

        private bool IsNoteDictionary
        {
            get
            {
                return string.Equals(m_dictionaryCode, "DICTIONARY_NOTE");
            }
        }

        /// <summary>
        /// Поддерживается ли локальный словарь
        /// </summary>
        public bool LocalDictionarySupported
        {
            get
            {
                // Banks qualify for local records with or without a bound control. Correspondent
                // and note dictionaries qualify only through a control whose document schema code
                // is one of the two listed below.
                if (IsBankDictionary) return true;
                if (null == m_control || null == m_control.DocumentControls) return false;
                // Once DocumentControls is set, this chain expects Document, Schema and
                // ObjectProperties to be present as well.
                var docCode = m_control.DocumentControls.Document.Schema.ObjectProperties.Code;
                return (IsCorrespondentDictionary || IsNoteDictionary) &&
                       (docCode == "DOCUMENTS_0401002" || docCode == "DOCUMENTS_T0401002");
            }
        }

        /// <summary>
        /// Устанавливает, что словарь фильтруется в соответсвии с текстом из контролла, связанного с ним
        /// (используетяс при вызове справочников исполнителей и предоставивших по ТСЗП)
        /// </summary>
        public bool Filtered
        {
            get
            {
                return m_filtered;
            }
            set
            {
                // The new value is stored first, so a re-filter triggered here already sees it.
                m_filtered = value;
                //если словарь уже проинициализирован, фильтруем
                if (m_dictionaryStatus != DictionaryStatus.Loaded && m_dictionaryStatus != DictionaryStatus.Updated) return;
                Filter(true);
            }
        }

        /// <summary>
        /// пользовательская строка фильтрации
        /// </summary>
        public string CustomFilter
        {
            get
            {
                return m_customFilter;
            }
            set
            {
                m_customFilter = value;
            }
        }

        /// <summary>
        /// полученные значения колонок из справочника. Совпадают с местом расположения колонки в выбранном справочнике. Если
        /// колонки с указанным свойством не существует - возвращается пустая строка
        /// </summary>
        public string[] Values
        {
            get { return m_values; }
        }

        /// <summary>
        /// загружeнные значения колонок из справочника. Идентифицируются по имени , каждый из которых 
        /// может содержать нескольок значений 
        /// </summary>
        public string[][] MultiValues
        {
            get { return m_multivalues; }
        }

        /// <summary>
        /// Значение которое надо показать если справочник был запущен без связи с каким-либо контролом и 
        /// если при этом какие-либо записи выбраны.
        /// </summary>
        public StringDictionary CachedValue
        {
            get { return m_cachedValue; }
            set
            {
                // Assigning a value adds or rewrites one synthetic row in the bound table, and
                // assigning null removes it. BindableView reads m_dictionaryViewData, so the data
                // must be loaded before this setter is used.
                m_cachedValue = value; //сохраняем
                ApplyCachedValue();
            }
        }

        /// <summary>
        /// Состояние словаря.
        /// NO_RECORDS - фильтр из вызывающего контрола не позволяет выбрать ни одной записи
        /// ONE_RECORD- фильтр из вызывающего контрола позволяет выбрать только одну запись 
        /// MULTI_RECORDS- фильтр из вызывающего контрола позволяет выбрать более одной записи 
        /// </summary>
        public DictionaryState State
        {
            get
            {
                // The count is taken after the current RowFilter. A filter matching exactly one
                // row gives ONE_RECORD, which is the case Prepare needs to succeed.
                switch (BindableView.Count)
                {
                    case 0: return DictionaryState.NO_RECORDS;
                    case 1: return DictionaryState.ONE_RECORD;
                    default: return DictionaryState.MULTI_RECORDS;
                }
            }
        }

        /// <summary>
        /// Ссылочные поля выбранной записи
        /// </summary>
        private string[] m_selectedLinks;

        /// <summary>
        /// Ссылочные поля выбранной записи в списке
        /// </summary>
        public string[] SelectedLinks
        {
            get { return m_selectedLinks; }
            set { m_selectedLinks = value; }
        }

        /// <summary>
        /// Тип локального словаря, если поддерживается
        /// </summary>
        public LocalDictionaryDataType LocalDictionaryType
        {
            get
            {
                // The checks run in a fixed order. A code that passes LocalDictionarySupported is
                // tested as correspondent first, then bank, then note.
                if (!LocalDictionarySupported) return LocalDictionaryDataType.None;
                if (IsCorrespondentDictionary) return LocalDictionaryDataType.Correspondent;
                if (IsBankDictionary) return LocalDictionaryDataType.Bank;
                if (IsNoteDictionary) return LocalDictionaryDataType.Note;
                return LocalDictionaryDataType.None;
            }
        }

        public string DictionaryCode
        {
            get { return m_dictionaryCode; }
        }

        public string DisplayString
        {
            get { return m_displayString; }
        }

        /// <summary>
        /// FilterView sets this to the first table's DefaultView, and it stays null until the first
        /// filter runs.
        /// </summary>
        private DataView m_bindableView;

        public DataView BindableView
        {
            get
            {
                // Before any filter has run, this falls back to the same DefaultView that
                // FilterView later stores, so callers see one view object either way. It requires
                // view data to be loaded.
                if (m_bindableView != null) return m_bindableView;
                else return m_dictionaryViewData.Tables[0].DefaultView;
            }
        }
        /// <summary>
        /// LoadSchema fills this. Its CloseCode names the link column that RemoveItems, UpdateData
        /// and LoadLocalDictionary use, and its OpenCode is the fallback column for text search.
        /// </summary>
        private DocumentSchema m_schema;
        public DocumentSchema Schema
        {
            get { return m_schema; }
            set { m_schema = value; }
        }

        /// <summary>
        /// Формат поиска для записей из справочника
        /// Элементы массива заполняются в таком порядке:
        /// 0 - формат для полей с INN
        /// 1 - формат для полей с BIK
        /// 2 - формат для полей с X_CORR
        /// 3 - формат для всех остальных
        /// </summary>
        private string[] m_selectFormat = { "", "", "", "" };
        /// <summary>
        /// Информация о том откуда был получен словарь
        /// </summary>
        private LoadedFrom m_loadedFrom = LoadedFrom.None;
        /// <summary>
        /// LoadCached resets the four entries and fills them from the "selects" table of the cached
        /// file when that table is present.
        /// </summary>
        public string[] SelectFormat
        {
            get { return m_selectFormat; }
        }

        /// <summary>
        /// GetFromFileCache sets this to Cache and GetFromWebService sets it to Server.
        /// UpdateRunWorkerCompleted accepts an update only when the value is Server.
        /// </summary>
        public LoadedFrom RecievedFrom
        {
            get { return m_loadedFrom; }
            set { m_loadedFrom = value; }
        }

        private string m_preselectedValue = "";
        /// <summary>
        /// Значение, которое должно быть выбранно в данном словаре среди загруженных записей
        /// </summary>
        public string PreselectedValue
        {
            get { return m_preselectedValue; }
            set { m_preselectedValue = value; }
        }

        private string m_saveCode = "";
        /// <summary>
        /// CountSaveCode computes this value. It is the file-name key of the instance's view and
        /// edit files, so different selections of one dictionary are kept in separate files.
        /// </summary>
        public string SaveCode
        {
            get { return m_saveCode; }
        }

        public DataTable SchemaTable
        {
            get
            {
                // GetMaxLength reads column sizes from this optional table. It is null before data
                // loads or when the cached DataSet has no "schemaTable".
                if (m_dictionaryViewData == null || !m_dictionaryViewData.Tables.Contains("schemaTable")) return null;
                return m_dictionaryViewData.Tables["schemaTable"];
            }
        }

        /// <summary>
        /// CRC справочника на сервере
        /// </summary>
        private string m_serverCRC = "";
        /// <summary>
        /// Each load sets this to the CRC of the local file at the code-only path, or to null when
        /// no such file exists.
        /// </summary>
        public string ServerCRC
        {
            get { return m_serverCRC; }
        }

        #endregion Public properties

        #region Constructors

        public Dictionary(string dictionaryCode)
        {
            // The manager parameters start with the client connection string and with forced
            // download off. The static Cache overloads and UpdateFromServerAsync switch forced
            // download on.
            m_managerParams = new ObjectManagerParams();
            m_managerParams.connectionString = SmartClientSettings.ConnectionString;
            m_managerParams.isDownloadForced = false;
            // The code must be set before CountSaveCode, which starts the save code from it.
            m_dictionaryCode = dictionaryCode;
            //альтернативный ключ для файла, если вызов с доп.отбором
            CountSaveCode();
            // With only a code, the save code equals the code, which gives the path
            // DICTIONARIES\CODE\CODE_view.xml.
            m_managerParams.fileName = GetViewPath();
        }

        public Dictionary(IControl control, DictionaryCallParametres callParams)
            : this(callParams.DictionaryCode)
        {
            m_control = control;
            m_callParams = callParams;
            //альтернативный ключ для файла, если вызов с доп.отбором
            CountSaveCode();
            m_managerParams.fileName = GetViewPath();
        }

        public Dictionary(string dictionaryCode, string selected)
            : this(dictionaryCode)
        {
            // The links are split on commas without trimming, so "12,15" becomes ["12","15"] and
            // "12, 15" keeps the leading space on the second link.
            if (!Misc.IsStringEmpty(selected))
            {
                SelectedLinks = selected.Split(',');
            }
        }

        public Dictionary(IControl control, string controlText)
            : this(control.DictionaryCode)
        {
            m_control = control;
            m_controlText = controlText;
        }
        #endregion Constructors

        #region Cache

        /// <summary>
        /// Кеширует справочник для работы в оффлайне
        /// </summary>
        /// <param name="callParams">Входные параметры для закэшированного справочника</param>
        /// <returns>Результат выполнения</returns>
        public static ServerResult Cache(DictionaryCallParametres callParams)
        {
            // The instance has no control, so only the call parameters decide the save code and
            // the server-side selection. Forced download makes the instance Cache run in full.
            Dictionary dictionary = new Dictionary(null, callParams);
            dictionary.ManagerParams.isDownloadForced = true;
            return dictionary.Cache();
        }
        /// <summary>
        /// Кеширует справочник для работы в оффлайне
        /// </summary>
        /// <param name="dictionaryCode">Код справочника</param>
        /// <returns>Результат выполнения</returns>
        public static ServerResult Cache(string dictionaryCode)
        {
            Dictionary dictionary = new Dictionary(dictionaryCode);
            dictionary.ManagerParams.isDownloadForced = true;
            return dictionary.Cache();
        }

        /// <summary>
        /// Кеширует справочник для работы в оффлайне
        /// </summary>
        /// <returns>Результат выполнения</returns>
        public ServerResult Cache()
        {
            ClientLogger.Debug(String.Format("Кешируем словарь [dictionaryCode: {0}",
                                             m_dictionaryCode));
            ServerGetResult serviceResult;
            ServerResult prepareResult;
            // подготовка данных на сервере  
            try
            {
                // Getting the service and asking the server to prepare the dictionary must both
                // succeed before any download. A failure returns the server's own result object
                // unchanged.
                serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (!serviceResult.Success)
                {
                    return serviceResult;
                }
                if (m_callParams == null)
                {
                    // Without call parameters, the server gets empty selection strings and no
                    // reference document, so it prepares the whole dictionary.
                    prepareResult = serviceResult.Service.PrepareDictionary(SmartClientSettings.ConnectionString, m_dictionaryCode, "", "", "", "");
                }
                else
                {
                    prepareResult = serviceResult.Service.PrepareDictionary(SmartClientSettings.ConnectionString, m_dictionaryCode, m_callParams.sField, m_callParams.sFrom, m_callParams.sWhere, m_callParams.ReferenceDocCode);
                }
                if (!prepareResult.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка на сервисе при подготовке справочника.{0}", prepareResult.LogMessage));
                    return prepareResult;
                }
            }
            catch (Exception e)
            {
                // Any exception during service access or preparation is turned into a failed
                // result instead of propagating.
                ClientLogger.Error("WebException при вызове метода сервиса для подготовки справочника.", (e));
                return ServiceWrapper.GetResultObject(null, e);
            }
            //скачиваем данные просмотра
            var appServer = SmartClientSettings.AppServer;
            // Everything up to and including the last slash of AppServer is kept, and
            // "temp/dicts/" plus the user name is appended. For "a/b/svc" this gives
            // "a/b/temp/dicts/USER". With no slash the prefix is empty and the path starts at
            // "temp/dicts/".
            appServer = string.Format("{0}temp/dicts/{1}", appServer.Substring(0, appServer.LastIndexOf('/') + 1), SmartClientSettings.UserName);
            // The zip files sit in the dictionaries folder root and are named by the dictionary
            // code only. The unpacked files go into the code's subfolder under the save-code name.
            var viewLocalZipName = string.Format(@"{0}\{1}_view.zip", Mapper.DirPath(DICTIONARIES_PATH), m_dictionaryCode); //локальный файл
            var editLocalZipName = string.Format(@"{0}\{1}_edit.zip", Mapper.DirPath(DICTIONARIES_PATH), m_dictionaryCode);
            var viewUrl = string.Format("{0}/{1}_view.zip", appServer, m_dictionaryCode);//урл 
            var viewLocalFileName = GetViewPath();//локальный файл
            // The code's subfolder may not exist on the first download, and it must exist before
            // unzipping.
            if (!Directory.Exists(Path.GetDirectoryName(viewLocalFileName)))
                Directory.CreateDirectory(Path.GetDirectoryName(viewLocalFileName));

            // закачиваем справочник
            WebClient webClient = new WebClient();
            // A failed view download or unzip aborts caching with a failed result, so the caller
            // does not read a missing file.
            try
            {
                webClient.DownloadFile(viewUrl, viewLocalZipName);
                KSZipHandler.UnZip(viewLocalZipName, viewLocalFileName);
                //удалим, чтобы не мешал (уже распакованным)
                File.Delete(viewLocalZipName);
            }
            catch (Exception e)
            {
                ClientLogger.Error(
                    string.Format(
                        "Ошибка распаковки view Словаря [{0}, zipfile: {1}, file: {2}]",
                        m_dictionaryCode, viewLocalZipName, viewLocalFileName), e);
                return ServiceWrapper.GetResultObject(null, e);
            }
            //скачиваем данные редактирования
            var editUrl = string.Format("{0}/{1}_edit.zip", appServer, m_dictionaryCode);
            // The edit file uses the same save-code name as the view file, in the same subfolder.
            var editLocalFileName = string.Format(@"{0}\{1}\{2}_edit.xml", Mapper.DirPath(DICTIONARIES_PATH), m_dictionaryCode, m_saveCode);
            if (!Directory.Exists(Path.GetDirectoryName(editLocalFileName)))
                Directory.CreateDirectory(Path.GetDirectoryName(editLocalFileName));
            // Failures on the edit part are only logged, each exception kind with its own message.
            // Caching still reports success when the view file was written.
            try
            {
                webClient.DownloadFile(editUrl, editLocalZipName);
                KSZipHandler.UnZip(editLocalZipName, editLocalFileName);
                //удалим, чтобы не мешал (уже распакованным)
                File.Delete(editLocalZipName);
            }
            catch (WebException e)
            {
                ClientLogger.Error(string.Format("Ошибка загрузки edit словаря: [{0}, url: {1}, file: {2}]",
                    m_dictionaryCode, editUrl, editLocalZipName), (e));
            }
            catch (NotSupportedException e)
            {
                ClientLogger.Error(string.Format("NotSupportedException загрузки edit словаря: [{0}]",
                    m_dictionaryCode), (e));
            }
            catch (Exception e)
            {
                ClientLogger.Error(
                    string.Format(
                        "Ошибка распаковки edit Словаря [{0}, zipfile: {1}, file: {2}]",
                        m_dictionaryCode, editLocalZipName, editLocalFileName), e);
            }
            // Success means the view file was downloaded and unpacked. The edit file may still be
            // absent.
            return ServiceWrapper.GetResultObject(null, true);
        }

        public string GetViewPath()
        {
            // With call parameters the name can look like CODE#refdoc#HASH_view.xml. Without them
            // it is CODE_view.xml under the CODE subfolder.
            return string.Format(@"{0}\{1}\{2}_view.xml", Mapper.DirPath(DICTIONARIES_PATH), m_dictionaryCode, m_saveCode);
        }

        private static string GetViewPath(string dictionaryCode)
        {
            // The dictionary code is used as both folder and file name. This matches only files
            // cached without a reference document or extra selection, and the static IsCached,
            // GetLocalCRC and IsModified all go through this path.
            return string.Format(@"{0}\{1}\{1}_view.xml", Mapper.DirPath(DICTIONARIES_PATH), dictionaryCode);
        }


        /// <summary>
        /// Метод получения с сервера моделей просмотра всех справочников
        /// </summary>
        /// <returns>Результат выполнения</returns>
        public static ServerResult GetDictionaryListFromService()
        {
            byte[] buffer;
            ServerGetResult serviceResult;
            ServerResult result;
            try
            {
                serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (!serviceResult.Success)
                {
                    return serviceResult;
                }
                ClientLogger.Debug("Получаем список справочников.");
                // The list call gets twenty times the usual service timeout.
                serviceResult.Service.Timeout = 20 * SmartClientSettings.ServiceTimeout;
                result = serviceResult.Service.GetDictionaryList(SmartClientSettings.ConnectionString);
                if (!result.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка на сервисе при получении списка справочников на сервере. {0}", result.LogMessage));
                    return result;
                }
                // The data comes back as a packed byte array and is unpacked below, outside the
                // try block.
                buffer = (result as ServerQueryResult).Data as byte[];
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка при получении списка справочников.", e);
                return ServiceWrapper.GetResultObject(null, e);
            }
            // A missing or empty buffer, or a table without rows, is reported as a failure without
            // an exception object.
            if (buffer == null || buffer.Length == 0)
            {
                ClientLogger.Error("Буфер с инфой о списке справочников пуст.");
                return ServiceWrapper.GetResultObject(null, false);
            }
            var dtSource = Utils.UnPackData<DataTable>(buffer);
            if (dtSource == null || dtSource.Rows.Count == 0)
            {
                ClientLogger.Error("Проблемы с востановлением таблицы со списком справочников.");
                return ServiceWrapper.GetResultObject(null, false);
            }
            return ServiceWrapper.GetResultObject(dtSource, true);
        }

        /// <summary>
        /// Проверяет, был ли справочник уже закэширован
        /// </summary>
        /// <returns>Признак того, что справочник уже закэширован</returns>
        private bool IsCached()
        {
            // This checks the instance's own save-code path, so a dictionary cached under a
            // different selection does not count.
            return File.Exists(GetViewPath());
        }

        public static bool IsCached(string dictionaryCode)
        {
            return File.Exists(GetViewPath(dictionaryCode));
        }

        private static string GetLocalCRC(string dictionaryCode)
        {
            if (IsCached(dictionaryCode))
            {
                // The CRC of the unpacked file is returned as a decimal string so that IsModified
                // can compare it with the server's string. The result is null when nothing is
                // cached at the code-only path.
                return KSZipHandler.GetUnZippedCRC32(GetViewPath(dictionaryCode)).ToString();
            }
            return null;
        }

        #endregion Cache

        /// <summary>
        /// Event to raise update sent
        /// </summary>
        /// <param name="result">The result of the updated</param>
        private void OnUpdated(OperationResult result)
        {
            // Handlers run on whatever thread calls this method, which here is the manager's
            // completion callback.
            if (Updated != null)
                Updated(this, result);
        }

        /// <summary>
        /// Функция, инициализирующая внутренние структуры словаря и регистрирующая обработчики событий
        /// </summary>
        /// <returns></returns>
        private bool InitDictionary()
        {
            // Schema is set by LoadSchema. Without it the method returns false before touching the
            // data, and the status stays unchanged.
            if (Schema == null || Schema.ObjectProperties == null)
            {
                ClientLogger.Error(String.Format("Невозможно проинициализировать словарь. Не инициализирована схема или ObjectProperties в схеме справочника {0}", m_dictionaryCode));
                return false;
            }

            // Every column is made nullable and writable so that local records, the cached-value
            // row and UpdateData can write partial rows and overwrite values.
            for (int i = 0; i < DictionaryViewData.Tables[0].Columns.Count; i++)
            {
                DictionaryViewData.Tables[0].Columns[i].AllowDBNull = true;
                DictionaryViewData.Tables[0].Columns[i].ReadOnly = false;
            }
            //загружаем локальный словарь если есть
            if (LocalDictionarySupported)
            {
                // Local records are appended on every init, including the re-init after a server
                // update. That is why UpdateFromServerAsync saves them before the data is
                // replaced.
                LoadLocalDictionary();
            }

            //регистрация обработчика на событие контрола
            if (m_control != null || m_callParams != null)
            {
                //обработчик на контрол, который содержит прототип значения, участвующий в фильтрации
                if (m_control != null && m_dictionaryStatus == DictionaryStatus.Loading)
                {
                    // The handler is attached only while the status is Loading. The re-init after
                    // an update runs with Updating, so it does not add a second subscription.
                    m_control.Changed += ControlChanged;
                }
            }

            //фильтрация
            Filter(false);
            // Loading becomes Loaded and Updating becomes Updated. Any other status is left as it
            // was.
            if (m_dictionaryStatus == DictionaryStatus.Loading)
                m_dictionaryStatus = DictionaryStatus.Loaded;
            if (m_dictionaryStatus == DictionaryStatus.Updating)
                m_dictionaryStatus = DictionaryStatus.Updated;
            return true;
        }

        /// <summary>
        /// Кэшированное значение
        /// </summary>
        private DataRow m_cachedValueRow;

        /// <summary>
        /// Кэшированный шаблон для контрола
        /// </summary>
        private StringDictionary m_cachedTemplate = null;

        private void ApplyCachedValue()
        {
            // Delete on a row in Added state removes it from the table completely, so clearing the
            // value leaves no trace in the view.
            if (CachedValue == null)
            {
                //убиваем созданную запись
                if (m_cachedValueRow != null)
                    m_cachedValueRow.Delete();
                m_cachedValueRow = null;
                return;
            }

            if (m_cachedValueRow == null)
                m_cachedValueRow = BindableView.Table.Rows.Add(new object[BindableView.Table.Columns.Count]);
            foreach (DictionaryEntry item in CachedValue)
            {
                // Keys without a matching column are ignored. An empty value is stored as DBNull,
                // so {NAME:"X", CODE:""} writes NAME = "X" and CODE = DBNull.
                if (BindableView.Table.Columns.Contains(item.Key.ToString()))
                {
                    m_cachedValueRow[item.Key.ToString()] = Misc.IsStringEmpty(item.Value)
                        ? DBNull.Value : item.Value;
                }
            }

            //Null и DBNull не совместимы,DBNull выкидывается при Rows.Add
            foreach (DataColumn col in m_cachedValueRow.Table.Columns)
            {
                if (!col.AllowDBNull)
                {
                    // After InitDictionary every column allows DBNull, so this zero-fill matters
                    // only for columns that were not made nullable.
                    if (m_cachedValueRow[col] == null || m_cachedValueRow[col] == DBNull.Value)
                        m_cachedValueRow[col] = 0;
                }
            }

        }

        /// <summary>
        /// Показывает словарь
        /// </summary>
        /// <returns>Словарь проинициализирован</returns>
        public bool Show()
        {
            // The flag is set by the bound control's Changed event, so each Show after a change
            // re-filters and may show warnings before the dialog opens.
            if (m_controlChanged)
                Filter(true);
            var form = new FormDictionaryContent(this);
            // On Cancel or any result other than OK, the earlier Values, DisplayString and
            // MultiValues are kept.
            if (form.ShowDialog() != DialogResult.OK)
                return false;
            m_values = form.Values;
            m_displayString = form.DisplayString;
            m_multivalues = form.MultiValues;
            return true;
        }

        /// <summary>
        /// Загружает значения колонок сведанные в единственную запись представления словаря
        /// в массив, переданный для загрузки данных в контроллы.
        /// Где порядок совпадает с параметром DictionaryFields вызова Dictionary(this, new DictionaryCallParameters(",или;разделенные;New-поля в выходном массиве;,)
        /// </summary>
        /// <returns>Результат выполнения</returns>
        public bool Prepare()
        {
            // Without call parameters the bound control's field list is used. It succeeds only when
            // the filtered view holds exactly one row, and the values follow the order of
            // DictionaryFields, each name trimmed. A missing or empty column yields an empty string.
            // "###" marks a field whose read threw.
            var fieldNames = Array.ConvertAll((m_callParams != null ? m_callParams.DictionaryFields : m_control.DictionaryFieldsList).Split(','), s => s.Trim());
            if (BindableView.Count == 0)
            {
                ClientLogger.Debug(String.Format("Не возможно получить значения из справочника {0} т.к. он не содержит записей.", DictionaryCode));
                return false;
            }
            if (BindableView.Count > 1)
            {
                ClientLogger.Debug(String.Format("Не возможно получить значения из справочника {0} т.к. он содержит больше 1-й записи.", DictionaryCode));
                return false;
            }
            // Resizing a null array creates a new one. Otherwise slots are kept or trimmed to the
            // field count and then overwritten below.
            Array.Resize(ref m_values, fieldNames.Length);
            var i = 0;
            foreach (var fieldName in fieldNames)
            {
                try
                {
                    // For fields "CODE, NAME" and a row with CODE 7 and an empty NAME, the result
                    // is ["7", ""].
                    m_values[i] =
                        BindableView[0].Row.Table.Columns.Contains(fieldName) &&
                        !Misc.IsStringEmpty(BindableView[0][fieldName].ToString())
                            ? BindableView[0][fieldName].ToString()
                            : String.Empty;
                }
                catch
                {
                    // The failure is reported in a message box and the loop continues with the
                    // next field, so the method still returns true.
                    MessageBox.Show(String.Format("Справочник: {0}отсутствует поле: {1}", DictionaryCode, fieldName));
                    m_values[i] = "###";
                }
                i++;
            }
            return true;
        }

        /// <summary>
        /// Получает настройки из схемы и формирует строку для фильтрации справочника
        /// </summary>
        /// <returns></returns>
        private string GetSettingsFilter(bool showWarnings)
        {
            var filter = ""; //результирующая строка
            // Each entry holds a setting code, the column it restricts and a flag. A non-empty
            // flag means the column stores comma-wrapped lists and is matched with like; an empty
            // flag means a plain IN list.
            var refs = new[]
                {
                    new[]
                        {
                            "USE_CORR_TYPE_SENDER", 
                            "CORR_TYPE",
                            "1"
                        }
                    ,
                    new[]
                        {
                            "USED_ACC_TYPE_SENDER",
                            "ACC_TYPE", 
                            ""
                        },
                    new[]
                        {
                            "USE_TYPE_CORR", 
                            "CORR_TYPE",
                            "1"
                        },
                    new[]
                        {
                            "USED_ACC_TYPE",
                            "ACC_TYPE", 
                            ""
                        },
                    new[]
                        {
                            "USE_SUBSH",
                            "LINK", 
                            ""
                        }
                };
            // Bit 1 of RefNastrMask selects the first entry, 2 the second, 4 the third, 8 the
            // fourth and 16 the fifth. A mask of 5 applies entries one and three.
            long mask = 1;
            var n = 1; //порядковый номер, для вывода в предупреждении
            string names = "";
            foreach (var reference in refs)
            {
                try
                {
                    if ((m_callParams.RefNastrMask & mask) > 0)
                    {
                        // This path runs only with call parameters, and it reads the settings of
                        // their document.
                        var set = m_callParams.Doc.Schema.SettingsCollection[reference[0]];
                        string condition;
                        // An unset setting gives "[COL] IN (-1)", so only rows holding -1 pass,
                        // and its name is listed for the warning. A set value "3,5" on ACC_TYPE
                        // gives "[ACC_TYPE] IN (3,5)".
                        if (Misc.IsStringEmpty(set.Value))
                        {
                            names += string.Format("\r\n{0}. {1}", n, set.Name);
                            condition = string.Format("[{0}] IN (-1)", reference[1]);
                            n++;
                        }
                        else if (Misc.IsStringEmpty(reference[2]))
                        {
                            condition = string.Format("[{0}] IN ({1})", reference[1], set.Value);
                        }
                        else
                        {
                            // A CORR_TYPE value "2" becomes "(CORR_TYPE like '%,2,%' OR CORR_TYPE
                            // = '-1')".
                            condition = GetLikeFilterString(reference[1], set.Value);
                        }
                        // Selected conditions are joined with AND in entry order.
                        if (!Misc.IsStringEmpty(filter)) filter += " AND ";
                        filter += condition;
                    }
                }
                catch (Exception e)
                {
                    // A setting that cannot be read is logged and leaves no condition. The mask
                    // still advances after the try, so the following bits keep their meaning.
                    ClientLogger.Error(string.Format("Ошибка получения настройки {0}", reference[0]), e);
                }
                mask *= 2;//следующая маска
            }
            if (showWarnings)
            {
                // n starts at 1 and grows with each unset setting, so n == 2 means exactly one.
                // Substring(4) removes the leading line break and "1.", leaving only the name.
                if (n == 2)//1+1=2- показ 1-го предупреждения
                {
                    MessageBox.Show(
                        String.Format("Не задана настройка:\r\n{0}", names.Substring(4)),
                        "Внимание",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);

                }
                // With two or more unset settings, the numbered list is shown as built.
                if (n > 2) //1+1+1 =3  - предупреждения
                {
                    MessageBox.Show(
                        String.Format("Не заданы настройки:{0}", names),
                        "Внимание",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
            }
            return filter;
        }

        /// <summary>
        /// Получает filter строку из dictionaryAddParameter и формирует выражение, готовое к вставке в результирующую строку
        /// </summary>
        /// <returns>Строка для фильтрации.</returns>
        private string GetControlFilterString(bool showWarnings)
        {
            #region Изменяем поля {счет, исполнитель, и пр} из контрола на поля filterString

            //фильтр по доп. параметру из настроек словаря и по дополнительном параметрам, указанным пользователем.
            string controlFilterString = "";

            if (m_callParams != null)
            {
                // With call parameters, only the settings mask filters. DictionaryAddParameter is
                // ignored in this case.
                return GetSettingsFilter(showWarnings);
            }
            // Without a control there is nothing to read, so no filter is added.
            if (m_control == null)
            {
                return "";
            }
            // The parameter is a list of "field op value" conditions joined by AND or OR, written
            // in all-capitals or all-lowercase with single spaces. Each condition is rewritten in
            // place inside the original string, so the joining words survive.
            string filter = m_control.DictionaryAddParameter;
            string[] controlParametres;
            if (!Misc.IsStringEmpty(filter))
            {
                ClientLogger.Debug(String.Format("Парсинг DictionaryAddParameters [{0}]", filter));

                // With "ACC_TYPE = 1 AND BANK = {c,BIK}" and a BIK control value of 5, the result
                // is "ACC_TYPE = 1 AND BANK = 5".
                string[] conditions = filter.Split(new[] { @" AND ", @" and ", @" OR ", @" or " }, StringSplitOptions.None);

                // The template is rebuilt on each filter and later written into the cached-value
                // row. StringDictionary rejects a repeated key, and it folds keys to lowercase, so
                // each field may appear only once.
                m_cachedTemplate = new StringDictionary();
                foreach (var condition in conditions)
                {

                    // The first group is greedy, so the condition splits at its last "=" or "<>".
                    var conditionRegex = new Regex(@"^(.*)(<>|=)(.*)$");

                    if (!conditionRegex.IsMatch(condition))
                    {
                        // A condition without "=" or "<>" is logged and left unchanged in the
                        // filter string.
                        ClientLogger.Error(string.Format("Неверная структура условия {0}", condition));
                        continue;
                    }

                    var match = conditionRegex.Match(condition);
                    var fieldName = match.Groups[1].Value.Trim();
                    var sign = match.Groups[2].Value.Trim();
                    var fieldValue = match.Groups[3].Value.Trim();

                    // A literal value is kept as written, recorded in the template, and the
                    // condition is rewritten with single spaces around the operator.
                    if (!fieldValue.StartsWith("{"))
                    {
                        var newFilterString = string.Format(@"{0} {1} {2}", fieldName, sign, fieldValue);

                        m_cachedTemplate.Add(fieldName, fieldValue);
                        // Replace changes every occurrence of the condition text, so a condition
                        // repeated in the parameter is rewritten everywhere at once.
                        filter = filter.Replace(condition.Trim(), newFilterString);
                        continue;
                    }

                    //если это не проверка вида [fieldName] = {a}, то это непременно условие фильтрации, 
                    //документ которого формируется 

                    fieldValue = fieldValue.Trim(new[] { '{', '}', ' ' });
                    // A brace value without a comma, such as "{BIK}", names a control directly. It
                    // is handled like the "{c,BIK}" form.
                    if (fieldValue.IndexOf(',') == -1)
                    {
                        controlParametres = GetFilterStringByControlValue(fieldName, sign, fieldValue);
                        m_cachedTemplate.Add(fieldName, controlParametres[1]);
                        // An unfilled referenced control becomes "0=0", as in the "{c,X}" form.
                        filter = filter.Replace(condition.Trim(), controlParametres[0] ?? "0=0");
                        continue;
                    }

                    //расширенное форматирование
                    var parameters = fieldValue.Split(',');
                    // The prefix letter is matched case-insensitively. An unrecognised letter
                    // leaves the condition text, braces included, in the filter.
                    if (parameters[0].Equals("c", StringComparison.InvariantCultureIgnoreCase))
                    {
                        controlParametres = GetFilterStringByControlValue(fieldName, sign, parameters[1]);
                        if (controlParametres[0] == null)
                        {
                            controlParametres[0] = "0=0";
                        }

                        m_cachedTemplate.Add(fieldName, controlParametres[1]);
                        filter = filter.Replace(condition.Trim(), controlParametres[0]);
                    }
                    else if (parameters[0].Equals("s", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The settings form ignores the written operator and adds nothing to the
                        // template.
                        var settingValue = GetFilterStringBySettingValue(fieldName, parameters[1], showWarnings);
                        filter = filter.Replace(condition.Trim(), settingValue);
                    }
                    else if (parameters[0].Equals("g", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The grid form takes "TABLE.FIELD" and also adds nothing to the template.
                        String gridFilter = GetFilterStringByGridValue(fieldName, sign, parameters[1]);
                        filter = filter.Replace(condition.Trim(), gridFilter);
                    }
                }

                controlFilterString = filter;
            }

            #endregion
            return controlFilterString;
        }

        /// <summary>
        /// The method returns a pair: the condition text and the raw control value, which becomes
        /// the template value. With field BANK, sign "=" and control value 7, the pair is ["BANK =
        /// 7", "7"].
        /// </summary>
        private string[] GetFilterStringByControlValue(string fieldName, string sign, string referencedControlObjCode)
        {
            String controlValue = m_control.DocumentControls.GetControlValueByObjCode(referencedControlObjCode);
            if (Misc.IsStringEmpty(controlValue))
            {
                ClientLogger.Warn(string.Format("{0}.DictionaryAddParameter = {1}, {2} отсутствует или не заполнен.",
                                   m_control.ObjCode, m_control.DictionaryAddParameter, referencedControlObjCode));
                // Both slots are null here. The callers put "0=0" in the filter, which is always
                // true, so the condition stops restricting while AND and OR stay valid.
                return new string[2];
            }

            if (controlValue == null || controlValue == string.Empty)
            {
                return new[] { "0=0", "" };
            }

            // The value is inserted as is, without quoting.
            return new[] { string.Format("{0} {1} {2}", fieldName, sign, controlValue), controlValue };
        }

        private string GetFilterStringBySettingValue(string fieldName, string settingCode, bool showWarnings)
        {
            // A missing setting gives "1=1", which is always true, so the condition imposes no
            // restriction. The problem is only logged.
            if (!m_control.DocumentControls.Document.Schema.SettingsCollection.Contains(settingCode))
            {
                ClientLogger.Error(string.Format("DictionaryAddParameters ссылается на отсутствующую настройку [{0}]", settingCode));
                return "1=1";
            }
            var set = m_control.DocumentControls.Document.Schema.SettingsCollection[settingCode];
            // An unset setting restricts the view to rows holding -1 and can show a warning.
            if (Misc.IsStringEmpty(set.Value))
            {
                ClientLogger.Warn(string.Format("{0} = {1}", set.Code, set.Value));
                if (showWarnings)
                    MessageBox.Show(string.Format("Не задана настройка: {0}.", set.Name), "Внимание",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation);
                return string.Format("{0} IN (-1)", fieldName);
            }
            // A setting code that contains "acc", in any case, gets an exact IN list that also
            // admits -1. A value "1,2" on ACC gives "ACC IN (1,2,-1)".
            if (set.Code.IndexOf("acc", StringComparison.InvariantCultureIgnoreCase) > -1)
                //точечное равенство номера счета без операторов like
                return string.Format("{0} IN ({1},-1)", fieldName, set.Value);
            return GetLikeFilterString(fieldName, set.Value);

        }

        /// <summary>
        /// Формирует условие вхождения поля в список значений через like
        /// </summary>
        /// <param name="fieldName">Имя поля</param>
        /// <param name="values">Значения через запятую</param>
        /// <returns>Строка фильтрации</returns>
        private static string GetLikeFilterString(string fieldName, string values)
        {
            // Items are not trimmed. "1,3" on CORR_TYPE gives "(CORR_TYPE like '%,1,%' OR
            // CORR_TYPE like '%,3,%' OR CORR_TYPE = '-1')". A match needs the stored value wrapped
            // in commas, and rows holding -1 always pass.
            var items = values.Split(',');
            var conditions = new string[items.Length + 1];
            for (int i = 0; i < items.Length; i++)
            {
                conditions[i] = string.Format("{0} like '%,{1},%'", fieldName, items[i]);
            }
            conditions[conditions.Length - 1] = string.Format("{0} = '-1'", fieldName);
            return string.Format("({0})", string.Join(" OR ", conditions));
        }

        /// <summary>
        /// Cреди полей, содержащихся в ка контрольной строке производит поиск поля/таблицы, регулирующей
        /// соответствующим полем фильтрации по filled-у в вызываемом справочнике.
        /// </summary>
        /// <param name="fieldName">Имя поля, которое требуется профильтровать</param>
        /// <param name="sign">Оператор фильтрации</param>
        /// <param name="fieldValue">грид/объект СУБДОК/линк, откуда берётся значение</param>
        /// <returns>Строка для вставки в результирующую строку фильтрации</returns>
        private string GetFilterStringByGridValue(string fieldName, string sign, string fieldValue)
        {
            // The value must contain a dot, separating the grid table from its field.
            var referencedTableFields = fieldValue.Split('.');
            String gridValue = m_control.DocumentControls.GetValueFromGrid(referencedTableFields[0], referencedTableFields[1]);
            if (gridValue == null || gridValue == string.Empty)
            {
                // An empty grid value becomes the always-true "0=0", so an unfilled grid does not
                // restrict the view.
                return "0=0";
            }
            return string.Format("{0} {1} {2}", fieldName, sign, gridValue);
        }

        /// <summary>
        /// Проверяет устарел ли справочник
        /// </summary>
        /// <param name="dictionaryCode"></param>
        /// <param name="serverCRC"></param>
        /// <returns></returns>
        public static bool IsModified(string dictionaryCode, string serverCRC)
        {
            // A dictionary counts as modified when there is no cache at the code-only path or its
            // CRC string differs, for example local "123" against server "124".
            return !IsCached(dictionaryCode) || GetLocalCRC(dictionaryCode) != serverCRC;
        }

        /// <summary>
        /// Возвращает клиентский фильтр на основании списка параметров, переданных при вызове и находящихся в составе свойства DictionaryAddParameter
        /// </summary>
        /// <returns></returns>
        private string GetClientFilter()
        {
            // A client filter needs call parameters with a condition, a bound control and an open
            // document whose relations supply the referenced values.
            if (m_callParams == null
                || Misc.IsStringEmpty(m_callParams.ConditionClient)
                || m_control == null || m_control.DocumentControls.Document == null)
            {
                return "";
            }

            if (m_callParams.ConditionClient != null && !Misc.IsStringEmpty(m_callParams.ConditionClient.Value))
            {
                // Without Rel, the condition text is used verbatim as the filter.
                if (Misc.IsStringEmpty(m_callParams.ConditionClient.Rel))
                {
                    return m_callParams.ConditionClient.Value;
                }
                // The pattern "(\s+and\s+)|(\s+or\s+)" has capture groups, so Regex.Split keeps
                // each operator as its own element. "A={1} and B=2" becomes ["A={1}", " and ",
                // "B=2"].
                var pattern = "";
                foreach (var item in m_filterOperators)
                {
                    pattern += string.Format(@"(\s+{0}\s+)|", item);
                }
                pattern = pattern.Trim('|');
                var splitter = new Regex(pattern, RegexOptions.IgnoreCase);
                var conditions = splitter.Split(m_callParams.ConditionClient.Value);
                // Rel is a comma list of "relationNumber.column" entries, which the "{n}"
                // references address by their 1-based position.
                return MakeFilterString(conditions, m_callParams.ConditionClient.Rel.Split(','));
            }
            return "";
        }

        private string MakeFilterString(IEnumerable<string> conditions, string[] relations)
        {
            // The document's relations and current values supply the values for "{n}" references.
            var doc = m_control.DocumentControls.Document as Document;
            var conditionFilter = "";
            var pendingOperator = "";
            var filter = "";
            foreach (var cond in conditions)
            {
                var condition = cond.Trim();
                // BinarySearch works only because m_filterOperators is in ascending order, "and"
                // before "or". Any new operator must keep that order.
                if (Array.BinarySearch(m_filterOperators, condition.ToLower()) >= 0)
                {
                    // A condition whose value came out empty is dropped together with the operator
                    // that follows it. The next condition joins with the operator before it.
                    if (Misc.IsStringEmpty(conditionFilter))
                    {
                        //если по данному условию ничего не получилось, не обрабатываем дальше
                    }
                    else
                    {
                        if (!Misc.IsStringEmpty(pendingOperator))
                        {
                            filter += string.Format(" {0} ", pendingOperator);
                        }
                        filter += conditionFilter;
                        pendingOperator = condition;
                    }
                    continue;
                }
                // Each condition must contain exactly one "=". Any other shape discards the whole
                // client filter.
                var parts = condition.Split('=');
                if (parts.Length != 2)
                {
                    ClientLogger.Error(string.Format("Неверно указано условие фильтрации [{0}]", condition));
                    return "";
                }
                var fieldName = parts[0].Trim();
                object fieldValue = parts[1].Trim();
                if (parts[1].Contains("{"))//данные из документа, указанного с помощью связи с документом, открытым для редактирования
                {
                    var reference = parts[1].Trim();
                    // "{1}" picks the first Rel entry. With Rel "2.ACC_ID" this is the second
                    // document relation, whose child table's current ACC_ID, for example 15, turns
                    // "ACC = {1}" into "ACC = 15".
                    var relNum = int.Parse(reference.Trim('{', '}'));//номер связи
                    var relation = relations[relNum - 1];
                    var relationParts = relation.Split('.');
                    var childTable = doc.Data.Relations[int.Parse(relationParts[0]) - 1].ChildTable;
                    fieldValue = doc.GetCurrentValue(childTable, relationParts[1]);
                }

                // DBNull or an empty value empties conditionFilter, which removes this condition.
                if (fieldValue == DBNull.Value || Misc.IsStringEmpty(fieldValue))
                {
                    conditionFilter = "";
                }
                else
                {
                    // The value is inserted unquoted.
                    conditionFilter = string.Format("{0} = {1}", fieldName, fieldValue);
                }
            }
            if (!Misc.IsStringEmpty(conditionFilter))
            {
                // With "A=1 and B={1}" and an empty B, the last condition is empty and the result
                // is "A = 1". When the filter is still empty, this format leaves leading spaces,
                // which RowFilter accepts.
                filter = string.Format("{0} {1} {2}", filter, pendingOperator, conditionFilter);
            }
            return filter;
        }

        /// <summary>
        /// Получает текстовый фильтр на основании текста контрола, в который происходит ввод кода/ключа
        /// </summary>
        /// <returns></returns>
        private string GetTextFilter()
        {
            ClientLogger.Debug(String.Format("Формируем строку фильтрации справочника [{0}]", m_controlText));
            String searchText;
            // The search text comes from the call parameters' Value first, then from the bound
            // control's Text, then from the text stored through the constructor or
            // UpdateControlText.
            if (m_callParams == null)
            {
                if (m_control == null)
                {
                    searchText = m_controlText;
                }
                else
                {
                    searchText = m_control.Text;
                }
            }
            else
            {
                searchText = m_callParams.Value;
            }

            String txtFilter = null;
            // Without the Filtered flag or with an empty search text, null is returned, which
            // Filter treats as no text condition.
            if (m_filtered && !Misc.IsStringEmpty(searchText))
            {
                var fieldKeyName = "";
                // Without a bound control there is no column list, and the open code is searched.
                var fieldNames = m_control != null ? m_control.DictionaryFieldsList.Split(new[] { ',' }) : null;
                var refs = m_control != null ? m_control.DictionaryColumnList.Split(new[] { ',' }) : new string[0];
                // The search stops at the first dotted "alias.field" entry. Its field part becomes
                // the key column only when the alias is the control's and the field is its data or
                // key field.
                for (int i = 0; i < refs.Length; i++)
                {
                    if (refs[i].Contains(@"."))
                    {
                        var fieldCode = refs[i].Trim().Split(new[] { '.' });
                        if (!fieldCode[0].Equals(m_control.Alias, StringComparison.InvariantCultureIgnoreCase)
                            || (!fieldCode[1].Equals(m_control.FieldData, StringComparison.InvariantCultureIgnoreCase)
                            && !fieldCode[1].Equals(m_control.FieldKey, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            break;
                        }
                        fieldKeyName = fieldCode[1];
                        break;
                    }

                    // An entry equal to the control's ObjCode takes the field name at the same
                    // position in DictionaryFieldsList, so the two lists must line up.
                    if (refs[i].Equals(m_control.ObjCode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        fieldKeyName = fieldNames[i];
                        break;
                    }
                }
                if (Misc.IsStringEmpty(fieldKeyName))
                {
                    // With no match, the schema's OpenCode column is searched.
                    fieldKeyName = Schema.OpenCode;
                }
                // Single quotes are doubled for the RowFilter literal, so O'Neil becomes "[NAME]
                // like '%O''Neil%'", a substring match.
                txtFilter = string.Format("[{0}] like '%{1}%'", fieldKeyName, searchText.Replace("'", "''"));
            }

            return txtFilter;
        }

        /// <summary>
        /// Загружает локальный справочник
        /// </summary>
        private void LoadLocalDictionary()
        {
            // Without a stored local dictionary for this code, nothing is added.
            if (!LocalDictionary.Exists(DictionaryCode)) return;

            try
            {
                var localDictionary = LocalDictionary.GetDictionary(DictionaryCode);
                foreach (LocalDictionaryRecord record in localDictionary.Records)
                {
                    //для каждой записи создаем строку
                    var row = DictionaryViewData.Tables[0].NewRow();
                    foreach (DataColumn item in row.Table.Columns)
                    {
                        // Non-nullable columns that are still empty get 0 before Rows.Add, so the
                        // row passes the column constraints.
                        if (!item.AllowDBNull)
                        {
                            if (row[item] == null || row[item] == DBNull.Value)
                                row[item] = 0;
                        }
                    }
                    // The row is attached before FillDataRow and keeps Added state until the table
                    // accepts changes. SaveLocalDictionary picks local rows by that state.
                    DictionaryViewData.Tables[0].Rows.Add(row);
                    record.FillDataRow(this, row);
                    // With a bound control, the link column of local records is cleared, so they
                    // carry no server link.
                    if (m_control != null && row.Table.Columns.Contains(m_schema.CloseCode))
                        row[m_schema.CloseCode] = DBNull.Value;

                }
            }
            catch (Exception ex)
            {
                // A failure stops the loop. Rows added before it stay in the table.
                ClientLogger.Error("Ошибка загрузки локального справочника", ex);
            }
        }

        /// <summary>
        /// Обработчик изменения связанного контрола
        /// </summary>
        private void ControlChanged(object sender, ControlHandlerArgs args)
        {
            // Only the flag is set here. Show re-filters on its next call.
            m_controlChanged = true;
        }

        /// <summary>
        /// Сохраняет локальный справочник
        /// </summary>
        public void SaveLocalDictionary()
        {
            try
            {
                // Starting from an empty local dictionary makes the saved set exactly the rows now
                // in Added state.
                LocalDictionary dictionary = LocalDictionary.GetEmptyDictionary(DictionaryCode);
                foreach (DataRow row in DictionaryViewData.Tables[0].Rows)
                {
                    //для каждой записи создаем строку
                    if (row.RowState == DataRowState.Added)
                    {
                        dictionary.Records.Add(row);
                    }
                }
                dictionary.Save();
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка сохранения локального справочника", ex);
            }
        }

        /// <summary>
        /// Синхронизировать справочник с сервером (listners: <see cref="Updated"/>)
        /// </summary>
        public void UpdateFromServerAsync()
        {
            // Local records are saved before the server's data replaces them; the rebuilt data
            // loads them back from the local dictionary.
            if (LocalDictionarySupported) SaveLocalDictionary();
            // Forcing the download makes the manager fetch from the server instead of the cache.
            m_managerParams.isDownloadForced = true;
            var manager = ObjectManager.PrepareManager(this);
            if (manager == null)
            {
                // When no manager can be prepared, the Error result is raised synchronously,
                // before this method returns.
                OnUpdated(OperationResult.Error);
                return;
            }
            ObjectManager.State = ObjectManagerState.WORK;
            // Updating makes the later InitDictionary end in Updated without subscribing to the
            // control again.
            m_dictionaryStatus = DictionaryStatus.Updating;
            // The handler is attached to each new manager. The chain then runs through
            // UpdateRunWorkerCompleted, optionally DocumentSchemaUpdated, and EndUpdate.
            manager.ObjectRecieved += UpdateRunWorkerCompleted;
            manager.GetManagedAsync();
        }

        private void UpdateRunWorkerCompleted(IManagableObject managable, object sender)
        {
            // The flag is reset first, so later loads use the cache again whatever the outcome.
            m_managerParams.isDownloadForced = false;
            // Data coming from the cache counts as a failed update, even when it is not null.
            var result = (sender != null && RecievedFrom == LoadedFrom.Server) ? OperationResult.Success : OperationResult.Error;
            if (result != OperationResult.Success)
            {
                // NotInitialized marks the data as unusable after the failed update.
                m_dictionaryStatus = DictionaryStatus.NotInitialized;
                ClientLogger.Error(string.Format("Не удалось обновить справочник [{0}] с сервера", m_dictionaryCode));
                OnUpdated(result);
                return;
            }

            // With a control, the document schema is fetched again while ignoring its cache, so
            // settings-based filters use current server settings before re-initialisation.
            if (m_control != null)
            {
                //обновляем схему
                var schema = DocumentSchema.PrepareSchema(m_control.DocumentControls.Document.Schema.ObjectProperties.Code, true);
                if (schema == null)
                {
                    ClientLogger.Error("Не удалось подготовить схему документа");
                    OnUpdated(OperationResult.Error);
                    return;
                }
                var manager = ObjectManager.PrepareManager(schema);
                if (manager == null)
                {
                    OnUpdated(OperationResult.Error);
                    return;
                }
                manager.ObjectRecieved += DocumentSchemaUpdated;
                manager.GetManagedAsync();
            }
            else
            {
                // Without a control, no schema refresh is needed, and the data is re-initialised
                // at once.
                EndUpdate();
                OnUpdated(OperationResult.Success);
            }

        }
        /// <summary>
        /// Обработчик окончания загрузки схемы документа
        /// </summary>
        /// <param name="managable"></param>
        /// <param name="data"></param>
        private void DocumentSchemaUpdated(IManagableObject managable, object data)
        {
            var schema = managable as DocumentSchema;
            // A missing schema or missing data ends the update with an Error result. The live
            // document settings stay as they were.
            if (data == null || schema == null)
            {
                ClientLogger.Error(String.Format("Ошибка обновления справочника [{0}] с сервера. Не удалось обновить схему документа {1}", m_dictionaryCode, m_control.DocumentControls.Document.Schema.ObjectProperties.Code));
                OnUpdated(OperationResult.Error);
                return;
            }
            // The refreshed settings are copied into the open document's schema before
            // InitDictionary rebuilds the filters from them.
            m_control.DocumentControls.Document.Schema.SettingsCollection.Refresh(schema.SettingsCollection);
            EndUpdate();
            OnUpdated(OperationResult.Success);
        }

        private void EndUpdate()
        {
            // A failed InitDictionary stops here and leaves the cached-value row untouched.
            if (!InitDictionary()) return;
            // The cached value is re-applied only after the Updating to Updated transition.
            if (Status != DictionaryStatus.Updated) return;
            //сбрасываем cashedrow, он будет заново заполнен при ApplyCachedValue() ниже
            m_cachedValueRow = null;
            // The old row belonged to the table that the reload replaced, so a new one is added to
            // the current table.
            ApplyCachedValue();
        }

        private void ApplyCachedTemplate()
        {
            // Both the template from the last DictionaryAddParameter parse and an existing
            // cached-value row are needed.
            if (m_cachedTemplate == null)
                return;
            //если есть значение и оно установлено (а не запись пуста)
            if (m_cachedValueRow == null)
                return;


            foreach (DictionaryEntry item in m_cachedTemplate)
            {
                // The first template key without a matching column ends the loop, so later keys
                // are not written. Column lookup by name falls back to a case-insensitive match,
                // which covers the lowercase keys of StringDictionary.
                if (m_cachedValueRow.Table.Columns.IndexOf(item.Key.ToString()) < 0)
                    return;
                m_cachedValueRow[item.Key.ToString()] = item.Value;
            }

        }

        /// <summary>
        /// Фильтрация словаря
        /// </summary>
        private void Filter(bool showWarnings)
        {
            // Parts are combined in a fixed order: settings or DictionaryAddParameter, the client
            // filter, then, only when Filtered, the custom filter and the text filter. Each
            // non-empty part is wrapped in parentheses and joined with AND.
            string controlFilterString = GetControlFilterString(showWarnings);

            //фильтр из DictionaryAddParameter:
            var clientFilter = GetClientFilter();
            if (Misc.IsStringEmpty(controlFilterString))
            {
                controlFilterString = clientFilter;
            }
            else if (!Misc.IsStringEmpty(clientFilter))
            {
                // For example, "ACC_TYPE IN (1)" with client "X = 2" becomes "(ACC_TYPE IN (1))
                // AND (X = 2)".
                controlFilterString = string.Format("({0}) AND ({1})", controlFilterString, GetClientFilter());
            }

            //фильтрация по тексту прототипа
            if (m_filtered)
            {
                //пользовательский фильтр сочетаем с остальным фильтром
                if (!Misc.IsStringEmpty(m_customFilter))
                {
                    if (Misc.IsStringEmpty(controlFilterString))
                    {
                        controlFilterString = m_customFilter;
                    }
                    else if (!Misc.IsStringEmpty(m_customFilter))
                    {
                        controlFilterString = string.Format("({0}) AND ({1})", controlFilterString, m_customFilter);
                    }
                }
                //Если словарь был вызван для того, чтобы искать точное совпадение по значению контрола с которым связан.
                var textFilter = GetTextFilter();
                if (Misc.IsStringEmpty(controlFilterString))
                {
                    controlFilterString = textFilter;
                }
                else if (!Misc.IsStringEmpty(textFilter))
                {
                    controlFilterString = string.Format("({0}) AND ({1})", controlFilterString, textFilter);
                }
            }

            // The template is applied after GetControlFilterString has rebuilt it in this same
            // pass.
            ApplyCachedTemplate();

            //заменяем экранированный апостроф в источнике на текущий
            if (!Misc.IsStringEmpty(controlFilterString))
                controlFilterString = controlFilterString.Replace(@"\'", "'");
            // An empty string clears any earlier row filter.
            FilterView(controlFilterString);
        }

        private void FilterView(string filterString)
        {
            // The view is taken again from the current table, because an update may have replaced
            // the DataSet.
            m_bindableView = m_dictionaryViewData.Tables[0].DefaultView;
            ClientLogger.Debug(String.Format("Число записей в справочнике до фильтрации {0}", m_bindableView.Count));
            try
            {
                ClientLogger.Debug(String.Format("Фильтруем справочник [{0}].", filterString));
                // RowFilter is replaced as a whole, so filters never accumulate across calls.
                m_bindableView.RowFilter = filterString;
                ClientLogger.Debug(String.Format("Число записей в справочнике после фильтрации {0}", m_bindableView.Count));
            }
            catch (Exception e)
            {
                // A filter that cannot be parsed is only logged, and no exception reaches the
                // caller.
                ClientLogger.Error(String.Format("Ошибка при фильтрации справочника [{0}], показываем не отфильтрованный.", filterString), (e));
            }
        }

        #region Получение справочника

        /// <summary>
        /// Получить сериализованную модель справочника
        /// </summary>
        /// <returns>true - если было подготовлено все необходимое для прсотроа справочника, false - в противном случае</returns>
        public bool GetDictionary()
        {
            // This is the synchronous load. Loading is set first, so InitDictionary subscribes to
            // the control and moves the status to Loaded.
            var manager = ObjectManager.PrepareManager(this);
            if (manager == null)
            {
                return false;
            }
            m_dictionaryStatus = DictionaryStatus.Loading;
            if (manager.GetManagedObject() == null)
            {
                // NotInitialized marks that no data arrived.
                m_dictionaryStatus = DictionaryStatus.NotInitialized;
                return false;
            }
            return InitDictionary();
        }


        public bool GetDictionaryWithProgress()
        {
            var manager = ObjectManager.PrepareManager(this);
            if (manager == null)
            {
                return false;
            }
            m_dictionaryStatus = DictionaryStatus.Loading;
            // Failure is judged through CommonUtils.ShowErrMsg on this object. A true result means
            // an error was shown and the load failed.
            manager.GetManagedWithProgress();
            if (CommonUtils.ShowErrMsg(this, @"Ошибка загрузки справочника. "))
            {
                m_dictionaryStatus = DictionaryStatus.NotInitialized;
                return false;
            }
            return InitDictionary();
        }

        public static DataTable GetDictionaryListView(string dictionaryCode, bool fromChache)
        {
            var dictionary = new Dictionary(dictionaryCode);
            // Passing false for the cache flag forces a server download.
            dictionary.ManagerParams.isDownloadForced = !fromChache;
            var manager = ObjectManager.PrepareManager(dictionary);
            if (manager != null && manager.GetManagedObject() != null)
            {
                // Only the raw first table is returned. Without InitDictionary there is no
                // filtering, no local records and no control subscription.
                var ds = dictionary.DictionaryViewData;
                if (ds == null || ds.Tables.Count == 0)
                {
                    return null;
                }
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// Возвращает максимальную длину данного поля в словаре
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public int GetMaxLength(string field)
        {
            // -1 means unknown: no schema table, missing columns, no row for the field, or an
            // empty or non-numeric size. A row with ColumnName NAME and ColumnSize 100 returns
            // 100.
            if (SchemaTable == null) return -1;
            if (SchemaTable.Columns.Contains("ColumnName") && SchemaTable.Columns.Contains("ColumnSize"))
            {
                // The field name goes into the Select expression inside single quotes without
                // doubling them.
                var fields = SchemaTable.Select(String.Format("ColumnName = '{0}'", field));
                if (fields.Length < 1)
                {
                    ClientLogger.Warn(String.Format("Не удалось определить максимальную длину для колонки справочника {0}", field));
                    return -1;
                }

                if (fields[0]["ColumnSize"] == null || fields[0]["ColumnSize"] == DBNull.Value)
                {
                    return -1;
                }

                int length;
                if (int.TryParse(fields[0]["ColumnSize"].ToString(), out length))
                {
                    return length;
                }
                return -1;
            }

            ClientLogger.Error("В схеме не удалось найти колонку ColumnName или ColumnSize");
            return -1;

        }

        public void UpdateControlText(string controlText)
        {
            // Switching Filtered off and back on makes the setter re-filter with the new text once
            // data is loaded. The text is assigned in between, so the second pass sees it.
            if (Filtered)
            {
                Filtered = false;
                m_controlText = controlText;
                Filtered = true;
            }
            m_controlText = controlText;
        }

        #endregion
        #region Local disk related and web-service actions for getting bindable object (model-view)

        /// <summary>
        /// Подготавливает просмотровую модель в объекте
        /// </summary>
        private bool LoadCached()
        {
            // The file is read from the save-code path, so only data cached under the same
            // selection is found.
            if (!IsCached()) return false;
            try
            {
                var contents = ObjectSerializer.Deserialize(GetViewPath(), typeof(DataSet)) as DataSet;
                m_dictionaryViewData = contents;
                // The formats are reset on each load, so values from an earlier file do not carry
                // over.
                m_selectFormat = new[] { "", "", "", "" };
                //таблица Selects хранится, если словарь вообще имеет записи спецификации.
                if (contents != null
                    && contents.Tables.Count > 1
                    && contents.Tables.IndexOf("selects") == contents.Tables.Count - 1)
                {
                    try
                    {
                        var selects = contents.Tables["selects"];
                        for (int i = 0; i < m_selectFormat.Length; i++)
                        {
                            m_selectFormat[i] = selects.Rows[i]["value"].ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        // When reading stops early, for example with fewer than four rows, the
                        // entries filled so far are kept, the rest stay empty, and the load still
                        // succeeds.
                        ClientLogger.Error(String.Format("Ошибка при получении MSG_SEL для словаря {0}", m_dictionaryCode), (e));
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Format("Не удалось загрузить словарь {0}", m_dictionaryCode), e);
                return false;
            }
        }

        /// <summary>
        /// Подготавливает схему для справочника - необходимо вызывать после Load(), т.к.
        /// загруженный словарь ведет в конкретную схему
        /// </summary>
        private bool LoadSchema(bool ignoreCache)
        {
            string docCode;
            // Three codes use a schema under a different code. Every other dictionary uses a
            // schema named by its own code.
            switch (m_dictionaryCode)
            {
                case "28n_baccount":
                    docCode = "DICTIONARY_BACCOUNT";
                    break;
                case "28n_ate":
                    docCode = "DICTIONARY_ATE";
                    break;
                case "28n_imns":
                    docCode = "DICTIONARY_CORR";
                    break;
                default:
                    docCode = m_dictionaryCode;
                    break;
            }
            // A true ignoreCache fetches the schema from the server rather than from its cache,
            // which is what GetFromWebService passes after a fresh download.
            var manager = ObjectManager.PrepareManager(DocumentSchema.PrepareSchema(docCode, ignoreCache));
            if (manager == null || manager.GetManagedObject() == null)
            {
                ClientLogger.Error(string.Format("Не удалось загрузить схему словаря {0}", m_dictionaryCode));
                return false;
            }
            Schema = manager.ManagedObject as DocumentSchema;
            return true;
        }
        /// <summary>
        /// These parameters carry the file name, the forced-download flag and the result of the
        /// last operation. The failure paths below write their messages into Result.
        /// </summary>
        private readonly ObjectManagerParams m_managerParams;
        public ObjectManagerParams ManagerParams
        {
            get { return m_managerParams; }
        }
        /// <summary>
        /// Загружает схему и модель просмотра из кэша
        /// </summary>
        /// <returns>Просмотровая модель данных словаря</returns>
        public object GetFromFileCache()
        {
            // The schema is loaded before the data, and InitDictionary later refuses to run
            // without it.
            if (!LoadSchema(false))
            {
                ManagerParams.Result = ServiceWrapper.GetResultObject(null, false, "Ошибка загрузки структуры справочника", "");
                return null;
            }
            if (!LoadCached())
            {
                ManagerParams.Result = ServiceWrapper.GetResultObject(null, false, "Ошибка загрузки справочника из кэша", "");
                return null;
            }

            m_loadedFrom = LoadedFrom.Cache;
            // The CRC comes from the code-only path. For a save-coded instance it is that file's
            // CRC, or null.
            m_serverCRC = GetLocalCRC(m_dictionaryCode);
            return DictionaryViewData;
        }

        public object GetFromWebService(KSSmartService service)
        {
            // The dictionary is downloaded first, then the schema is refreshed, then the new file
            // is read. Each failure stores its own result in ManagerParams.Result and returns
            // null.
            var result = m_callParams == null ? Cache(m_dictionaryCode) : Cache(m_callParams);
            ManagerParams.Result = result;
            if (!result.Success)
            {
                return null;
            }


            if (!LoadSchema(true))
            {
                ManagerParams.Result = ServiceWrapper.GetResultObject(null, false, "Не удалось загрузить структуру справочника.", "");
                return null;
            }

            if (!LoadCached())
            {
                ManagerParams.Result = ServiceWrapper.GetResultObject(null, false, "Не удалось открыть полученный справочник.", "");
                return null;
            }

            m_loadedFrom = LoadedFrom.Server;

            m_serverCRC = GetLocalCRC(m_dictionaryCode);
            return DictionaryViewData;
        }

        #endregion

        #region Синхронизация справочников
        /// <summary>
        /// Синхронизация закэшированных справочников с сервером
        /// </summary>
        /// <returns>Способ завершения</returns>
        public static bool SynchronizeDictionaies()
        {
            return true;
        }

        /// <summary>
        /// Метод получения обновлений справочников (фоновая операция)
        /// </summary>
        /// <param name="sender">Породивший объект</param>
        /// <param name="e">Информация об аргументах</param>
        private static void GetUpdates_DoWorker(object sender, DoWorkEventArgs e)
        {
            // Each subfolder of the dictionaries folder is named by a dictionary code, and these
            // names make up the list of cached dictionaries.
            var codes = new List<string>();
            try
            {
                if (!Directory.Exists(Mapper.DirPath(DICTIONARIES_PATH)))
                {
                    return;
                }
                var dirs = Directory.GetDirectories(Mapper.DirPath(DICTIONARIES_PATH));
                foreach (string dir in dirs)
                {
                    codes.Add(Path.GetFileName(dir));
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка получения списка кэшированных справочников", ex);
                // When listing fails, the list is empty, and the filter below then discards every
                // change.
                codes = new List<string>();
            }
            var serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
            // The service result is stored first, so the completion handler receives it if the
            // connection fails.
            e.Result = serviceResult;
            if (!serviceResult.Success)
            {
                ClientLogger.Error("Не удалось проверить наличие обновленных справочников. Не удалось подключиться к сервису");
                return;
            }
            try
            {


                // получение данных обновления со стороны сервера
                var result = serviceResult.Service.CheckDictionaryUpdates(SmartClientSettings.ConnectionString,
                                                                    SmartClientSettings.DictionariesStamp.ToString());
                e.Result = result;
                if (!result.Success)
                {
                    ClientLogger.Error("Ошибка на сервисе при проверке изменений справочников");
                    return;

                }
                var data = Utils.UnPackData<DataSet>(result.Data as byte[]);

                //сохранение данных обновления
                m_synchronizeData = data.Copy();

                // отбор максимального штампа обновления (будет использован справочником EventTypes)
                foreach (DataTable dataTable in data.Tables)
                {
                    // проверка на наличие в таблице колонки stamp
                    if (dataTable.Columns.IndexOf("stamp") < 0)
                    {
                        continue;
                    }
                    var selectedRows = dataTable.Select("", "stamp DESC");
                    if (selectedRows.Length > 0)
                    {
                        long stamp;
                        Int64.TryParse(selectedRows[0]["stamp"].ToString(), out stamp);
                        if (stamp > m_maxStamp)
                        {
                            m_maxStamp = stamp;
                        }
                    }
                }

                //удаляем записи из удаленных и модифицированных таблиц, для справочников, которых нет в списке кэшированных 
                //- они не будут нужны
                var filter = "";
                // For cached codes A and B, this gives " AND DICT_CODE <> 'A' AND DICT_CODE <>
                // 'B'". Substring(5) removes the leading " AND ". With nothing cached, "1=1"
                // matches every row.
                for (var i = 0; i < codes.Count; i++)
                    filter += string.Format(" AND DICT_CODE <> '{0}'", codes[i]);
                if (!Misc.IsStringEmpty(filter)) filter = filter.Substring(5);
                else
                    filter = "1=1";

                // Deletion rows for dictionaries that are not cached are dropped.
                var rows = data.Tables[1].Select(filter);
                foreach (var row in rows) row.Delete();
                data.AcceptChanges();

                //из списка закэшированных справочников убираем пришедшие обновлением модифицированные справочники
                //в следующем запросе они не будут запрашиваться
                var changes = new List<string>();
                // Each code with remaining deletion rows is collected once.
                foreach (DataRow row in data.Tables[1].Rows)
                {
                    var cachedDictCode = row["DICT_CODE"].ToString();
                    if (changes.IndexOf(cachedDictCode) < 0)
                    {
                        changes.Add(cachedDictCode);
                    }
                }

                // исключаем обновленные справочники из числа тех, которые нужно скачивать
                var modFilter = "";
                if (changes.Count > 0)
                {
                    modFilter = string.Format("AND DICT_CODE NOT IN ('{0}')", string.Join("','", changes.ToArray()));
                }
                // A modification row is dropped when its dictionary is uncached or has a count of
                // 0, unless the code also has deletion rows. For example, cached A with count 0
                // and no deletions is dropped, while uncached C with deletions stays.
                filter = string.Format("({0} OR count = 0) {1}", filter, modFilter);
                rows = data.Tables[0].Select(filter);
                foreach (var row in rows) row.Delete();
                data.AcceptChanges();

                // The packed bytes are replaced with the filtered DataSet, which the completion
                // handler reads from Data.
                result.Data = data;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка при проверке изменений справочников");
                e.Result = ServiceWrapper.GetResultObject(null, ex);
            }
        }

        /// <summary>
        /// Обработчик событий окончания работы с обновлениями
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Информация об окончании работы</param>
        private static void GetUpdates_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_messageForm.Close();
            m_messageForm = null;
            // Exceptions caught in the worker arrive here as failed results, so one error path
            // covers both cases.
            var result = e.Result as ServerResult;//исключения тоже сюда-же
            if (CommonUtils.ShowErrMsg(result, @"Ошибка проверки изменений справочников."))
            {
                m_synchronizeResult = false;
                return;
            }
            // On success, the filtered change set is kept in the static field.
            m_changesData = (result as ServerQueryResult).Data as DataSet;
            m_synchronizeResult = true;
        }

        /// <summary>
        /// Метод синхронизации закэшированных справочников (фоновая операция)
        /// </summary>
        /// <param name="sender">Породивший объект</param>
        /// <param name="e">Информация об аргументах</param>
        private static void Synchronize_DoWorker(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The result stays false until the end, so every early return reports failure.
                e.Result = false;
                var data = e.Argument as DataSet;
                // подготовка списка кэшированных справочников
                // удаление записей
                if (data.Tables.Count > 1 && data.Tables[1].Rows.Count > 0)
                {
                    // Rows are sorted by code, so the inner loop collects consecutive rows per
                    // dictionary. Rows (A,1), (A,2), (B,7) give A:[1,2] and B:[7].
                    var rows = data.Tables[1].Select("", "dict_code ASC");
                    int i = 0;
                    while (i < rows.Length)
                    {
                        var dictionaryCode = rows[i]["dict_code"].ToString();
                        var list = new List<string>();
                        while (i < rows.Length && rows[i]["dict_code"].ToString().Equals(dictionaryCode))
                        {
                            list.Add(rows[i]["record"].ToString());
                            i++;
                        }
                        if (list.Count > 0)
                        {
                            // Only the code-only cache path is loaded and rewritten, so files
                            // cached under a selection are not synchronized.
                            var dictionary = new Dictionary(dictionaryCode);
                            if (dictionary.GetFromFileCache() == null)
                            {
                                ClientLogger.Error(
                                    String.Format("Ошибка загрузки кэшированного справочника {0}", dictionaryCode));
                                return;
                            }
                            // A failed init is only logged. Removal still runs because it needs
                            // only the schema and the data.
                            if (!dictionary.InitDictionary())
                            {
                                ClientLogger.Error(
                                    String.Format("Ошибка инициализации справочника {0} для удаления.", dictionaryCode));
                            }
                            // A failed removal or save aborts the whole synchronization.
                            if (!dictionary.RemoveItems(list.ToArray()) || !dictionary.SaveToCache())
                                return;
                        }
                    }
                }

                //обновление записей
                //открываем справочники,   для каждого обновляем, пишем на диск, закрываем, переходим к следующему
                // обновление данных кэшированных справочников
                if (data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0)
                {
                    // One service connection serves every modified dictionary.
                    var serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                    if (!serviceResult.Success)
                    {
                        ClientLogger.Error("Не удалось синхронизировать справочники. Ошибка подключения к сервису");
                        return;
                    }
                    foreach (DataRow row in data.Tables[0].Rows)
                    {
                        var dictionaryCode = row["DICT_CODE"].ToString();
                        var currStamp = SmartClientSettings.DictionariesStamp.ToString();
                        // Each dictionary's delta is requested from the same stamp, which is read
                        // again for every row.
                        var result = serviceResult.Service.GetDictionaryUpdates(SmartClientSettings.ConnectionString,
                                                                          dictionaryCode, currStamp);

                        if (!result.Success)
                        {
                            ClientLogger.Error(
                                String.Format(
                                    "Не удалось синхронизировать справочники. Ошибка на сервисе для[{0}, {1}] [{2}]",
                                    dictionaryCode, currStamp, (result).LogMessage));
                            return;
                        }
                        var dictionary = new Dictionary(dictionaryCode);
                        if (dictionary.GetFromFileCache() == null)
                        {
                            ClientLogger.Error(
                                String.Format("Не удалось загрузить справочник {0} из кэша.", dictionaryCode));
                            return;
                        }
                        if (!dictionary.InitDictionary())
                        {
                            ClientLogger.Error(
                                String.Format("Ошибка инициализации справочника {0} для обновления.", dictionaryCode));
                        }
                        var deltaData = Utils.UnPackData<DataSet>(((ServerQueryResult)result).Data as byte[]);

                        // The delta is merged into the cached copy. A failed save here is not
                        // checked and does not stop the loop.
                        if (dictionary.UpdateData(deltaData.Tables[0]))
                        {
                            dictionary.SaveToCache();
                        }
                    }
                }

                e.Result = true; //OK
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка синхронизации справочников", ex);
            }
        }

        /// <summary>
        /// Обработчик событий окончания синхронизации
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Информация об окончании работы</param>
        private static void Synchronize_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_messageForm.Close();
            m_messageForm = null;
            // The worker's result decides whether the error box is shown.
            m_synchronizeResult = (bool)e.Result;
            if (!m_synchronizeResult)
            {
                MessageBox.Show("Ошибка синхронизации справочников", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Удаляет записи
        /// </summary>
        /// <param name="links">Массив ссылок на записи для удаления</param>
        /// <returns>Способ завершения</returns>
        private bool RemoveItems(string[] links)
        {
            // An empty or null list returns false, and the synchronization treats that as a
            // failure.
            if (links == null || links.Length == 0)
            {
                return false;
            }
            // Links go into the IN list unquoted: [1,2] on LINK gives "LINK IN (1,2)".
            string filter = string.Format("{0} IN ({1})", m_schema.CloseCode, string.Join(",", links));
            var removedLinks = "";

            var rows = m_dictionaryViewData.Tables[0].Select(filter);
            foreach (var row in rows)
            {
                removedLinks += row[m_schema.CloseCode] + ",";
                // Delete marks the rows, and the change reaches the file when SaveToCache
                // serializes the data.
                row.Delete();
            }

            // A count mismatch is only logged, with the links that were actually removed. Any
            // non-empty list returns true.
            if (rows.Length != links.Length)
            {
                ClientLogger.Warn(string.Format("Для удаления были указаны линки [{0}] реально удалены [{1}]",
                                                string.Join(",", links), removedLinks.TrimEnd(new[] { ',' })));
            }

            return true;
        }

        /// <summary>
        /// Обновляет запись, упоминающуюся старым ссылочным полем
        /// </summary>
        /// <param name="newData">Таблица с данными "обновления"</param>
        /// <returns>Способ окончания</returns>
        private bool UpdateData(DataTable newData)
        {
            // если нет поля с ссылкой - это плохо..... кто это пошлет на клиент?
            if (newData.Columns.IndexOf(m_schema.CloseCode) < 0)
            {
                return false;
            }
            foreach (DataRow row in newData.Rows)
            {
                var link = row[m_schema.CloseCode].ToString();
                // Each delta row is matched by its link value, which is inserted unquoted.
                var rows = m_dictionaryViewData.Tables[0].Select(string.Format("{0} = {1}", m_schema.CloseCode, link));

                if (rows.Length == 0)
                {
                    // A new link is appended with every delta column copied, so each delta column
                    // must also exist in the cached table.
                    var newRow = m_dictionaryViewData.Tables[0].NewRow();

                    foreach (DataColumn dataColumn in row.Table.Columns)
                    {
                        newRow[dataColumn.ColumnName] = row[dataColumn.ColumnName];
                    }
                    m_dictionaryViewData.Tables[0].Rows.Add(newRow);
                    m_dictionaryViewData.Tables[0].AcceptChanges();
                }
                else
                {
                    // For an existing link, only the first matching row is overwritten.
                    for (var i = 0; i < newData.Columns.Count; i++)
                        rows[0][newData.Columns[i].ColumnName] = row[newData.Columns[i].ColumnName];
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Запись представление в кэш
        /// </summary>
        /// <returns>Способ завершения</returns>
        private bool SaveToCache()
        {
            try
            {
                // The view is written to the save-code path, replacing the earlier file.
                ObjectSerializer.Serialize(GetViewPath(), m_dictionaryViewData);
                return true;
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Format("Ошибка сохранения в кэш справочника {0}", m_dictionaryCode), e);
                return false;
            }
        }

        /// <summary>
        /// Возвращает наименование обновленного справочника
        /// </summary>
        /// <param name="dictCode">Код справочника</param>
        /// <returns>Наименование справочника</returns>
        public static string GetSyncDictName(string dictCode)
        {
            // The title is looked up in the unfiltered copy from the last update check. The result
            // is empty when there is no check, no matching columns or no row for the code.
            if (m_synchronizeData == null || m_synchronizeData.Tables.Count == 0 || Misc.IsStringEmpty(dictCode))
            {
                return "";
            }
            if (m_synchronizeData.Tables[0].Columns.IndexOf("DICT_CODE") < 0 ||
                m_synchronizeData.Tables[0].Columns.IndexOf("DICT_TITLE") < 0)
            {
                return "";
            }
            var selectedRows = m_synchronizeData.Tables[0].Select(string.Format("DICT_CODE = '{0}'", dictCode));
            if (selectedRows.Length == 0)
            {
                return "";
            }
            return selectedRows[0]["DICT_TITLE"].ToString();
        }

        private void CountSaveCode()
        {
            // The key starts as the dictionary code and stays that way without call parameters.
            m_saveCode = m_dictionaryCode;
            if (m_callParams == null)
            {
                return;
            }
            if (!Misc.IsStringEmpty(m_callParams.ReferenceDocCode))
            {
                // For code D and reference document DOC_X the key becomes "D#doc_x".
                m_saveCode += string.Format("#{0}", m_callParams.ReferenceDocCode.ToLower());
            }
            string allFields = m_saveCode;
            if (!Misc.IsStringEmpty(m_callParams.sField)
                || !Misc.IsStringEmpty(m_callParams.sFrom)
                || !Misc.IsStringEmpty(m_callParams.sWhere))
            {
                // All three selection parts are lowercased, so none may be null once any of them
                // is set. sField "a" with empty sFrom and sWhere gives "[a][][]".
                string selection = string.Format("[{0}][{1}][{2}]", m_callParams.sField.ToLower(), m_callParams.sFrom.ToLower(), m_callParams.sWhere.ToLower());
                allFields += selection;
                // The hash of the selection text is encoded with the system default encoding, so
                // non-ASCII text hashes according to that encoding.
                Byte[] selectionBytes = System.Text.Encoding.Default.GetBytes(selection);
                var md5 = MD5.Create();
                // The base64 MD5 of the selection is appended, giving for example "D#doc_x#"
                // followed by the hash. Equal selections therefore share one cache file.
                m_saveCode += string.Format("#{0}", Convert.ToBase64String(md5.ComputeHash(selectionBytes)));
            }
            // The log shows the readable selection next to the resulting key.
            ClientLogger.Debug(string.Format("Для справочника [{0}] строка сохранения: [{1}]", allFields, m_saveCode));
        }
    }
}
