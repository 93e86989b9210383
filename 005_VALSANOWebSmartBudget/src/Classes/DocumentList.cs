using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Список документов объекта: серверный список (запрос SelectRecordsMethodSQL схемы через
    /// веб-сервис, кэшируется менеджером объектов) с добавленными локальными документами,
    /// привязанный к гриду формы списка
    /// </summary>
    public class DocumentList : IManagableObject
    {
        #region Constants

        /// <summary>
        /// Папка кэша списков документов
        /// </summary>
        private const string LISTS_DIR = "DOCLISTS";

        /// <summary>
        /// Папка полученных с сервера первичных документов
        /// </summary>
        private const string PRIMARY_DIR = "PRIMARY";

        #endregion

        #region Fields

        private readonly DocumentSchema m_schema;
        private readonly string m_navigatorLink;
        private readonly UltraGrid m_grid;
        private readonly ObjectManagerParams m_managerParams;

        /// <summary>
        /// Список документов, полученный с сервера (или из кэша)
        /// </summary>
        private DataTable m_serverDocList;

        /// <summary>
        /// Картинки колонок: колонка - (значение ячейки - имя картинки)
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_imageColumnsDictionaries;

        #endregion

        #region Events

        /// <summary>
        /// Изменился состав списка документов
        /// </summary>
        public event DocumentListChanged DocumentListChanged;

        #endregion

        #region Constructors

        private DocumentList(DocumentSchema schema, string navigatorLink, UltraGrid grid, bool forceLoad)
        {
            m_schema = schema;
            m_navigatorLink = navigatorLink;
            m_grid = grid;
            m_managerParams = new ObjectManagerParams
                                  {
                                      connectionString = SmartClientSettings.ConnectionString,
                                      fileName = string.Format(@"{0}\doclist_{1}#{2}.xml", Mapper.DirPath(LISTS_DIR), schema.ObjectProperties.Code, navigatorLink),
                                      isDownloadForced = forceLoad,
                                      operationArguments = new string[] { schema.SelectRecordsMethodSQL },
                                      ProgressMessage = "Получение списка документов..."
                                  };
        }

        /// <summary>
        /// Готовит список документов схемы; null - схема не загружена или в ней нет запроса списка
        /// </summary>
        /// <param name="schema">Схема документа</param>
        /// <param name="link">Линк узла навигатора, из которого открыт список</param>
        /// <param name="grid">Грид, к которому привязывается список (может быть null)</param>
        /// <param name="forceLoad">Загрузить список с сервера, минуя кэш</param>
        public static DocumentList PrepareDocumentList(DocumentSchema schema, string link, UltraGrid grid, bool forceLoad)
        {
            if (schema == null || schema.ObjectProperties == null)
            {
                ClientLogger.Error("Список документов: схема документа не загружена");
                return null;
            }
            if (Misc.IsStringEmpty(schema.SelectRecordsMethodSQL))
            {
                ClientLogger.Error(string.Format("Список документов: не задан SELECT_RECORDS_METHOD_SQL для {0}", schema.ObjectProperties.Code));
                return null;
            }
            return new DocumentList(schema, link, grid, forceLoad);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Грид списка
        /// </summary>
        public UltraGrid Grid
        {
            get { return m_grid; }
        }

        /// <summary>
        /// Схема документов списка
        /// </summary>
        public DocumentSchema Schema
        {
            get { return m_schema; }
        }

        /// <summary>
        /// Линк узла навигатора
        /// </summary>
        public string NavigatorLink
        {
            get { return m_navigatorLink; }
        }

        /// <summary>
        /// Список документов с сервера (без локальных документов)
        /// </summary>
        public DataTable ServerDocList
        {
            get { return m_serverDocList; }
        }

        /// <summary>
        /// Картинки колонок списка; null - картинки не заданы
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> ImageColumnsDictionaries
        {
            get { return m_imageColumnsDictionaries; }
        }

        /// <summary>
        /// Список есть в кэше
        /// </summary>
        public bool IsCached
        {
            get { return File.Exists(m_managerParams.fileName); }
        }

        #endregion

        #region Public

        /// <summary>
        /// Привязывает к гриду серверный список с добавленными локальными документами
        /// </summary>
        public void BindGrid()
        {
            if (m_grid == null || m_grid.IsDisposed)
                return;

            DataTable list = m_serverDocList == null ? new DataTable() : m_serverDocList.Copy();
            list.TableName = m_schema.ObjectProperties.Code;
            if (!list.Columns.Contains(m_schema.CloseCode))
                list.Columns.Add(m_schema.CloseCode, typeof(string));

            // колонка отметки - первая
            DataColumn checkColumn = list.Columns.Add(GridUtilities.CheckColumn, typeof(bool));
            checkColumn.SetOrdinal(0);
            foreach (DataRow row in list.Rows)
                row[checkColumn] = false;

            AddLocalDocuments(list);
            list.AcceptChanges();

            // записи дерева - по уровням (Level0, Level1, ...), подчиненные под своими родителями
            DataSet dataSet = HierarchicalDictionary.IsTreeView(m_schema)
                ? HierarchicalDictionary.PrepareHierarchicalDataset(list) : new DataSet();
            if (dataSet.Tables.Count == 0)
                dataSet.Tables.Add(list);
            m_grid.DataSource = dataSet;

            GridUtilities.SetColumnSettings(this, m_grid);
            // раскладка, сохраненная пользователем (или заданная схемой)
            if (m_schema.GridSettings != null)
                m_schema.GridSettings.LoadGridSettings(m_grid, m_schema.ObjectProperties.Code);
            m_grid.DisplayLayout.Override.RowSelectorHeaderStyle = RowSelectorHeaderStyle.ColumnChooserButtonFixedSize;
            // Фильтрация
            m_grid.DisplayLayout.Override.AllowRowFiltering = DefaultableBoolean.True;
            m_grid.DisplayLayout.Bands[0].Override.FilterUIType = FilterUIType.FilterRow;
            m_grid.DisplayLayout.Bands[0].Override.FilterEvaluationTrigger = FilterEvaluationTrigger.OnCellValueChange;
            m_grid.DisplayLayout.Bands[0].Override.FilterOperatorDefaultValue = FilterOperatorDefaultValue.Contains;

            OnDocumentListChanged();
        }

        /// <summary>
        /// Добавляет документ в список или обновляет его строку
        /// </summary>
        /// <param name="document">Документ</param>
        /// <param name="notify">Сообщить об изменении списка</param>
        public void AddDocument(Document document, bool notify)
        {
            DataTable list = BoundTable;
            if (list == null)
            {
                ClientLogger.Debug("Документ не добавлен в список: список не привязан к гриду");
                return;
            }
            SetDocumentRow(list, document);
            list.AcceptChanges();

            if (notify)
                OnDocumentListChanged();
        }

        /// <summary>
        /// Удаляет локальные копии документов
        /// </summary>
        /// <param name="links">Линки документов</param>
        /// <param name="noLocalLinks">Линки документов, оставшихся на сервере (неотрицательные)</param>
        /// <param name="hasChanges">Удалена хотя бы одна локальная копия</param>
        public void DeleteLocalDocuments(string[] links, out string[] noLocalLinks, out bool hasChanges)
        {
            hasChanges = false;
            List<string> serverLinks = new List<string>();

            foreach (string link in links)
            {
                if (!Utils.HasNegativeLinks(new string[] { link }))
                    serverLinks.Add(link);

                if (!Document.IsDocCached(m_schema.ObjectProperties.Code, link))
                    continue;

                Document document = new Document(m_schema, link, this);
                if (document.DeleteFromCache())
                    hasChanges = true;
            }

            noLocalLinks = serverLinks.ToArray();
        }

        /// <summary>
        /// Удаляет документы с сервера запросом удаления схемы (ServerQueryResult, в Data - отчет об ошибках)
        /// </summary>
        public object DeleteDocumentsFromServer(string[] links)
        {
            ServerGetResult serviceResult = ServiceWrapper.GetService(m_managerParams.connectionString);
            if (!serviceResult.Success)
                return serviceResult;

            ClientLogger.Debug(string.Format("Удаляем с сервера документы {0} [{1}]", m_schema.ObjectProperties.Code, string.Join(",", links)));
            return serviceResult.Service.DeleteDocuments(m_managerParams.connectionString, m_schema.ObjectProperties.Link, links, m_schema.RemoveObjectMethodSQL);
        }

        /// <summary>
        /// Получает файл первичного документа с сервера (ServerQueryResult, в Data - путь к файлу на диске)
        /// </summary>
        /// <param name="primaryPath">0 - путь к файлу на сервере, 1 - имя файла</param>
        public static object LoadPrimaryDocument(string[] primaryPath)
        {
            try
            {
                ServerGetResult serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (!serviceResult.Success)
                    return serviceResult;

                ServerResult result = serviceResult.Service.GetPrimaryDocument(SmartClientSettings.ConnectionString, primaryPath[0], SmartClientSettings.CompressPrimary);
                if (!result.Success)
                    return result;

                byte[] content = (result as ServerQueryResult).Data as byte[];
                if (SmartClientSettings.CompressPrimary)
                    content = Zipper.Decompress(content);

                string fileName = Path.Combine(Mapper.DirPath(PRIMARY_DIR), Path.GetFileName(primaryPath[1]));
                File.WriteAllBytes(fileName, content);
                return ServiceWrapper.GetResultObject(fileName, true);
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка получения первичного документа [{0}]", primaryPath[0]), ex);
                return ServiceWrapper.GetResultObject(null, ex);
            }
        }

        /// <summary>
        /// Пути первичных документов списка: для каждого линка {путь на сервере, имя файла}
        /// </summary>
        public string[][] GetPrimaryPaths(string[] links)
        {
            string[][] paths = new string[links.Length][];
            DataTable list = BoundTable;
            for (int i = 0; i < links.Length; i++)
            {
                paths[i] = new string[2];
                DataRow row = list == null ? null : FindRow(list, links[i]);
                if (row == null)
                    continue;
                if (list.Columns.Contains("path"))
                    paths[i][0] = row["path"].ToString();
                if (list.Columns.Contains("filename"))
                    paths[i][1] = row["filename"].ToString();
            }
            return paths;
        }

        /// <summary>
        /// Заменяет в списке линки переданных на сервер документов
        /// </summary>
        /// <param name="replaceLinks">Пары "локальный линк=серверный линк"</param>
        public void UpdateSavedLinks(string[] replaceLinks)
        {
            DataTable list = BoundTable;
            if (list == null)
                return;

            foreach (string replace in replaceLinks)
            {
                string[] pair = replace.Split('=');
                // запись дерева - в таблице своего уровня (Level0, Level1, ...)
                DataRow row = list.DataSet.Tables.Cast<DataTable>().Select(table => FindRow(table, pair[0])).FirstOrDefault(found => found != null);
                if (row == null)
                    continue;
                row[m_schema.CloseCode] = pair[1];
                row[GridUtilities.CheckColumn] = false;
            }
            list.AcceptChanges();
            OnDocumentListChanged();
        }

        #endregion

        #region IManagableObject Members

        /// <summary>
        /// Параметры загрузки списка
        /// </summary>
        public ObjectManagerParams ManagerParams
        {
            get { return m_managerParams; }
        }

        /// <summary>
        /// Загружает список из кэша
        /// </summary>
        public object GetFromFileCache()
        {
            ClientLogger.Debug(string.Format("Загружаем список документов из кэша [{0}]", m_managerParams.fileName));
            DataSet list = ObjectSerializer.Deserialize(m_managerParams.fileName, typeof(DataSet)) as DataSet;
            SetServerDocList(list);
            return list;
        }

        /// <summary>
        /// Загружает список с веб-сервиса запросом SelectRecordsMethodSQL схемы
        /// </summary>
        public object GetFromWebService(global::KSCommon.Services.KSSmartService service)
        {
            ClientLogger.Debug(string.Format("Загружаем список документов {0} с сервиса", m_schema.ObjectProperties.Code));
            ServerResult result = service.GetDocumentsList(m_managerParams.connectionString, m_managerParams.operationArguments[0]);
            if (!result.Success)
            {
                ClientLogger.Error("Ошибка на сервисе при получении списка документов. " + result.LogMessage);
                m_managerParams.Result = result;
                return null;
            }

            DataSet list = Utils.UnPackData<DataSet>((result as ServerQueryResult).Data as byte[]);
            SetServerDocList(list);
            return list;
        }

        #endregion

        #region Private

        /// <summary>
        /// Таблица, привязанная к гриду
        /// </summary>
        private DataTable BoundTable
        {
            get
            {
                DataSet dataSet = m_grid == null ? null : m_grid.DataSource as DataSet;
                return (dataSet == null || dataSet.Tables.Count == 0) ? null : dataSet.Tables[0];
            }
        }

        private void SetServerDocList(DataSet list)
        {
            m_serverDocList = (list == null || list.Tables.Count == 0) ? null : list.Tables[0].Copy();
        }

        /// <summary>
        /// Добавляет в список локальные документы схемы (LOCALDOCS\код#линк.xml)
        /// </summary>
        private void AddLocalDocuments(DataTable list)
        {
            string code = m_schema.ObjectProperties.Code;
            foreach (string file in Directory.GetFiles(Mapper.DirPath(Document.LOCAL_DOCS_ALIAS), code + "#*.xml"))
            {
                string link = Path.GetFileNameWithoutExtension(file).Substring(code.Length + 1);
                try
                {
                    Document document = new Document(m_schema, link, this);
                    document.LoadFromCache();
                    SetDocumentRow(list, document);
                }
                catch (Exception ex)
                {
                    ClientLogger.Error(string.Format("Ошибка загрузки локального документа [{0}]", file), ex);
                }
            }
        }

        /// <summary>
        /// Записывает значения документа в его строку списка (новую, если строки нет)
        /// </summary>
        private void SetDocumentRow(DataTable list, Document document)
        {
            DataRow row = FindRow(list, document.Link);
            bool isNew = row == null;
            if (isNew)
            {
                row = list.NewRow();
                row[GridUtilities.CheckColumn] = false;
            }

            foreach (KeyValuePair<string, object> value in document.GetDocumentListValues())
            {
                if (list.Columns.Contains(value.Key))
                    row[value.Key] = value.Value ?? DBNull.Value;
            }
            row[m_schema.CloseCode] = document.Link;
            // запись дерева стоит под родителем: ссылка на него (LINK_SELF) - в записи документа, а не в полях списка
            if (HierarchicalDictionary.IsTreeView(m_schema))
                row["LINK_SELF"] = document.Data.Values.Tables[1].Rows[0]["LINK_SELF"];

            if (isNew)
                list.Rows.Add(row);
        }

        private DataRow FindRow(DataTable list, string link)
        {
            foreach (DataRow row in list.Rows)
            {
                if (row.RowState != DataRowState.Deleted && row[m_schema.CloseCode].ToString() == link)
                    return row;
            }
            return null;
        }

        private void OnDocumentListChanged()
        {
            if (DocumentListChanged != null)
                DocumentListChanged();
        }

        #endregion
    }
}
