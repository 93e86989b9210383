using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using ICSharpCode.SharpZipLib.Zip;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Сервис отчетов: файлы шаблонов и модулей для клиента, настройки и данные отчетов, реестр документов
    /// </summary>
    public sealed class ReportService
    {
        private ReportService() { }

        /// <summary>
        /// Папка модулей отчетов в NEW_REP и имя ее архива в TEMP/OUT
        /// </summary>
        private const string ModulesName = "MODULES";

        #region Файлы отчетов

        /// <summary>
        /// Хеш (MD5) подготовленного архива в папке выгрузки; клиент сравнивает его с хешем своей копии
        /// </summary>
        /// <param name="fileName">имя архива (регистр не важен)</param>
        /// <param name="outFolder">папка выгрузки TEMP\OUT</param>
        /// <returns>хеш файла или null, если архива нет</returns>
        public static byte[] GetHash(string fileName, string outFolder)
        {
            try
            {
                string path = FindEntry(Directory.GetFiles(ServiceQuery.LocalPath(outFolder)), fileName);
                if (path == null)
                {
                    Logger.Debug(string.Format("Файл [{0}] для вычисления хеша не подготовлен", fileName));
                    return null;
                }
                return Misc.GetHashFromFile(path);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка вычисления хеша файла [{0}]", fileName), ex);
                return null;
            }
        }

        /// <summary>
        /// Упаковывает папку модулей отчетов NEW_REP\MODULES в TEMP\OUT\MODULES.zip
        /// </summary>
        public static ServerQueryResult PrepareModules(string repFolder, string outFolder)
        {
            try
            {
                string source = FindEntry(Directory.GetDirectories(ServiceQuery.LocalPath(repFolder)), ModulesName);
                if (source == null)
                {
                    return new ServerQueryResult(null, false, "Модули отчетов не найдены на сервере",
                                                 string.Format("Нет папки {0} в [{1}]", ModulesName, repFolder));
                }
                string zipFile = PrepareOutFile(outFolder, ModulesName, LastWriteTime(source));
                if (zipFile != null)
                {
                    new FastZip().CreateZip(zipFile, source, true, null);
                }
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при архивации модулей отчетов", ex);
                return new ServerQueryResult(null, false, "Ошибка при архивации модулей на сервере", ex.Message);
            }
        }

        /// <summary>
        /// Упаковывает шаблон отчета NEW_REP\templName в TEMP\OUT\templName.zip
        /// </summary>
        public static ServerQueryResult PrepareTemplate(string templName, string repFolder, string outFolder)
        {
            try
            {
                string source = Misc.IsStringEmpty(templName)
                    ? null
                    : FindEntry(Directory.GetFiles(ServiceQuery.LocalPath(repFolder)), templName);
                if (source == null)
                {
                    return new ServerQueryResult(null, false, "Шаблон отчета не найден на сервере",
                                                 string.Format("Нет шаблона [{0}] в [{1}]", templName, repFolder));
                }
                string zipFile = PrepareOutFile(outFolder, templName, File.GetLastWriteTimeUtc(source));
                if (zipFile != null)
                {
                    KSZipHandler.Zip(source, zipFile);
                }
                return new ServerQueryResult(null, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка при архивации шаблона [{0}]", templName), ex);
                return new ServerQueryResult(null, false, "Ошибка при архивации шаблона на сервере", ex.Message);
            }
        }

        /// <summary>
        /// Путь архива в папке выгрузки, если его нужно (пере)создать; null, если архив новее источника
        /// (архив не пересоздается, чтобы его хеш у клиентов оставался прежним)
        /// </summary>
        private static string PrepareOutFile(string outFolder, string name, DateTime sourceTime)
        {
            string folder = ServiceQuery.LocalPath(outFolder);
            Directory.CreateDirectory(folder);
            string zipFile = Path.Combine(folder, name + ".zip");
            if (File.Exists(zipFile) && File.GetLastWriteTimeUtc(zipFile) >= sourceTime)
            {
                return null;
            }
            Logger.Debug(string.Format("Архивация [{0}]", zipFile));
            return zipFile;
        }

        /// <summary>
        /// Время последнего изменения папки: самый новый из ее файлов
        /// </summary>
        private static DateTime LastWriteTime(string folder)
        {
            DateTime result = Directory.GetLastWriteTimeUtc(folder);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                DateTime fileTime = File.GetLastWriteTimeUtc(file);
                if (fileTime > result)
                    result = fileTime;
            }
            return result;
        }

        /// <summary>
        /// Ищет в списке путей элемент с заданным именем без учета регистра
        /// </summary>
        private static string FindEntry(string[] paths, string name)
        {
            foreach (string path in paths)
            {
                if (Misc.IsStringsEqual(Path.GetFileName(path), name))
                    return path;
            }
            return null;
        }

        #endregion

        #region Отчеты

        /// <summary>
        /// Отчет, которым печатаются документы типа docCode
        /// </summary>
        /// <returns>в Data - {линк отчета, название, код запроса отчета} или null, если отчет старого вида</returns>
        public static ServerQueryResult GetDocType(string docCode, string connectionString)
        {
            try
            {
                DataSet data = ServiceQuery.Execute(connectionString, "exec GET_DOC_REPORT @cDocCode = @cDocCode", null,
                                                    ServiceQuery.Param("@cDocCode", docCode));
                if (data.Tables.Count == 0 || data.Tables[0].Rows.Count == 0)
                {
                    return new ServerQueryResult(null, true);
                }
                DataRow row = data.Tables[0].Rows[0];
                string[] information = new string[]
                    {
                        row.IsNull("link") ? null : row["link"].ToString(),
                        row["name"].ToString(),
                        row["squery_code"].ToString()
                    };
                return new ServerQueryResult(information, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения отчета документа [{0}]", docCode), ex);
                return new ServerQueryResult(null, false, "Ошибка получения отчета для печати документа", ex.Message);
            }
        }

        /// <summary>
        /// Есть ли у пользователя доступ к отчету (запросу) code
        /// </summary>
        /// <returns>в Data - bool</returns>
        public static ServerQueryResult GetUserSqueryAccess(string code, string connectionString, string userName)
        {
            try
            {
                DataSet data = ServiceQuery.Execute(connectionString, "exec GET_USER_SQUERY_ACCESS @cCode = @cCode, @cUser = @cUser", null,
                                                    ServiceQuery.Param("@cCode", code),
                                                    ServiceQuery.Param("@cUser", userName));
                bool access = data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0
                              && Convert.ToInt32(data.Tables[0].Rows[0]["access"]) == 1;
                return new ServerQueryResult(access, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка проверки доступа пользователя [{0}] к отчету [{1}]", userName, code), ex);
                return new ServerQueryResult(null, false, "Ошибка проверки доступа к отчету", ex.Message);
            }
        }

        /// <summary>
        /// Настройки отчета (параметры, отборы, деревья, варианты, пользователь)
        /// </summary>
        /// <param name="gateLink">линк отчета</param>
        /// <param name="repName">код отчета</param>
        /// <param name="user">пользователь</param>
        public static ServerQueryResult GetReportSettings(string connectionString, string gateLink, string repName, string user)
        {
            return NewReportService.GetReportSettings(connectionString, gateLink, null, user, repName);
        }

        /// <summary>
        /// Данные отчета: таблицы data, data1, ... и настройки c_nastr (последняя строка - имя шаблона)
        /// </summary>
        /// <param name="pathTempl">локальная папка отчетов клиента (на сервере не нужна)</param>
        /// <param name="pathDbf">папка DBF клиента (на сервере не нужна)</param>
        /// <param name="nastr">значения параметров: code=value;</param>
        /// <param name="otbors">отборы: code=links;</param>
        /// <param name="tree">список деревьев (клиент не передает)</param>
        /// <param name="currTree">выбранные узлы деревьев: code=link;</param>
        /// <param name="currGroup">таблица группировок: байты сжатой сериализованной таблицы через запятую</param>
        public static ServerQueryResult GetReportData(string userName, string connectionString, string repCode, string links,
                                                      string pathTempl, string pathDbf, string nastr, string otbors, string repName,
                                                      string tree, string currTree, string currGroup, string gateLink, string variant)
        {
            try
            {
                Logger.Debug(string.Format("Данные отчета [{0}] {1}", repCode, repName));
                DataSet data = ServiceQuery.Execute(connectionString,
                    "exec GET_REPORT_DATA @cRepCode = @cRepCode, @cUser = @cUser, @cLinks = @cLinks, @cNastr = @cNastr, " +
                    "@cOtbors = @cOtbors, @cTree = @cTree, @cGroup = @cGroup, @nGateLink = @nGateLink, @cVariant = @cVariant", null,
                    ServiceQuery.Param("@cRepCode", repCode),
                    ServiceQuery.Param("@cUser", userName),
                    ServiceQuery.Param("@cLinks", Misc.IsStringEmpty(links) ? null : ServiceQuery.LinkList(links.Split(','))),
                    ServiceQuery.Param("@cNastr", nastr),
                    ServiceQuery.Param("@cOtbors", otbors),
                    ServiceQuery.Param("@cTree", currTree),
                    ServiceQuery.Param("@cGroup", GetGroupCodes(currGroup)),
                    ServiceQuery.Param("@nGateLink", ServiceQuery.IntValue(gateLink)),
                    ServiceQuery.Param("@cVariant", ServiceQuery.Value(variant)));
                if (data.Tables.Count < 2)
                {
                    return new ServerQueryResult(null, false, "Не удалось получить данные отчета", "Запрос не вернул таблиц данных и настроек");
                }
                int last = data.Tables.Count - 1;
                for (int i = 0; i < last; i++)
                {
                    data.Tables[i].TableName = i == 0 ? "data" : "data" + i;
                }
                data.Tables[last].TableName = "c_nastr";
                return new ServerQueryResult(Utils.SerializeAndCompress(data), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения данных отчета [{0}]", repCode), ex);
                return new ServerQueryResult(null, false, "Ошибка получения данных отчета", ex.Message);
            }
        }

        /// <summary>
        /// Коды группировок из таблицы клиента (значения первой колонки через запятую)
        /// </summary>
        private static string GetGroupCodes(string currGroup)
        {
            if (Misc.IsStringEmpty(currGroup))
                return null;
            string[] parts = currGroup.Split(',');
            byte[] packed = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                packed[i] = byte.Parse(parts[i].Trim());
            DataTable group = (DataTable)ObjectSerializer.Deserialize(KSZipHandler.Decompress(packed), typeof(DataTable));
            List<string> codes = new List<string>();
            foreach (DataRow row in group.Rows)
                codes.Add(row[0].ToString());
            return string.Join(",", codes.ToArray());
        }

        /// <summary>
        /// Реестр платежных поручений по документам links в виде HTML
        /// </summary>
        /// <param name="xsltPath">преобразование Settings\ppregistry.xslt</param>
        /// <returns>в Data - упакованная строка HTML</returns>
        public static ServerQueryResult CreateReestrReport(string connectionString, string[] links, string xsltPath)
        {
            try
            {
                DataSet data = ServiceQuery.Execute(connectionString, "exec GET_REESTR_DATA @cLinks = @cLinks", new string[] { "DOC" },
                                                    ServiceQuery.Param("@cLinks", ServiceQuery.LinkList(links)));
                data.DataSetName = "REESTR";

                XslCompiledTransform transform = new XslCompiledTransform();
                transform.Load(ServiceQuery.LocalPath(xsltPath));
                StringWriter html = new StringWriter();
                using (XmlReader reader = XmlReader.Create(new StringReader(data.GetXml())))
                {
                    transform.Transform(reader, null, html);
                }
                return new ServerQueryResult(Utils.SerializeAndCompress(html.ToString()), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка формирования реестра платежных поручений", ex);
                return new ServerQueryResult(null, false, "Ошибка формирования реестра платежных поручений", ex.Message);
            }
        }

        #endregion
    }
}
