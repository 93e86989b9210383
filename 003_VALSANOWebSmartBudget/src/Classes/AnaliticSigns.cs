/*
 * Reads, saves, auto-assigns and resets the analytic signs of documents through a remote service.
 * Each public method first stores its arguments in static fields. It then wraps a parameterless
 * direct variant and a web-service variant in a FunctionCallLayer and passes that to
 * SettingsManager.LoadSettingsObject. The web-service variant reads those fields back, so they
 * must be set before the layer runs, and they keep whatever the most recent public call put there.
 * Exceptions around the service calls are logged and turned into a ServerResult by
 * ServiceWrapper.GetResultObject. RunSigns and ResetSigns first ask the user to confirm, and can
 * widen an empty selection to every document in the list.
 */
using System;
using System.Data;
using System.Windows.Forms;

using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.Settings;

using KSCommon.Services;


namespace VALSANO.Web.SmartBudget.Classes
{
    class AnaliticSigns
    {
        #region Чтение

        /// <summary>
        /// Document code passed to GetDocsSigns and SetDocsSigns; assigned by LoadSigns and
        /// SaveSigns just before the layer runs.
        /// </summary>
        static string m_docCode = "";
        /// <summary>
        /// Document links sent by every service call here; assigned by each public method, and by
        /// RunSigns and ResetSigns possibly from the whole grid when the caller passed null.
        /// </summary>
        static string[] m_docLinks = null;
        /// <summary>
        /// Per-document check values sent only to SetDocsSigns; assigned by SaveSigns and left
        /// unchanged by the other methods.
        /// </summary>
        static string[][] m_checksArr = null;
        /// <summary>
        /// Assigned only by RunSigns and read by RunSignsByWebService, both for the service call
        /// and to choose the log message.
        /// </summary>
        static bool m_undoMode = false;


        private static ServerResult LoadSignsDirect()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Resolves the service for the current connection string and returns that lookup's failed
        /// result unchanged if it fails. It then asks GetDocsSigns for the signs of m_docCode and
        /// m_docLinks, and on success swaps the packed Data for the unpacked DataSet, so callers
        /// receive a DataSet in Data.
        /// </summary>
        private static ServerResult LoadSignsByWebService()
        {
            try
            {
                ClientLogger.Debug("Получение списка аналитических признаков через Web-сервис" );
                SettingsManagerParams settParams = DocumentSettingsCommon.CreateSettingsManagerParams();

                ServerGetResult srvResult = ServiceWrapper.GetService(settParams.connectionString);
                if (!srvResult.Success)
                    return srvResult;
                ServerQueryResult qryResult = srvResult.Service.GetDocsSigns(settParams.connectionString, m_docCode, m_docLinks);
                if (!qryResult.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка на сервисе при получении аналитических признаков. {0}", qryResult.LogMessage));
                    return qryResult;
                }
                // The as cast yields null when Data is not a byte array; the unpacked value
                // replaces Data on the same result object that is returned.
                qryResult.Data = Utils.UnPackData<DataSet>(qryResult.Data as Byte[]);
                return qryResult;
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка получения значений аналитических признаков через Web-сервис", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }

        /// <summary>
        /// Stores code and links in the static fields first, because the layer's delegates take no
        /// parameters. A failed result is logged here as well as in the web-service variant, then
        /// returned as is.
        /// </summary>
        public static ServerResult LoadSigns(string code, string[] links)
        {
            try
            {
                ClientLogger.Debug("Получаем значения аналитических признаков");

                m_docCode = code;
                m_docLinks = links;

                FunctionCallLayer layer = new FunctionCallLayer(LoadSignsDirect, LoadSignsByWebService);
                ServerResult res = SettingsManager.LoadSettingsObject(layer);
                if (!res.Success)
                    ClientLogger.Error("Ошибка на сервисе при получении значений аналитических признаков." + res.LogMessage);
                return res;
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка получения значений аналитических признаков", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }
        #endregion Чтение

        #region Запись

        private static ServerResult SaveSignsDirect()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Sends m_docCode, m_docLinks and m_checksArr to SetDocsSigns; a service failure is
        /// logged, but the result is still returned so the caller sees Success false.
        /// </summary>
        private static ServerResult SaveSignsByWebService()
        {
            try
            {
                ClientLogger.Debug("Cохранение значения аналитических признаков через Web-сервис");

                SettingsManagerParams settParams = DocumentSettingsCommon.CreateSettingsManagerParams();

                ServerGetResult srvResult = ServiceWrapper.GetService(settParams.connectionString);
                if (!srvResult.Success)
                    return srvResult;

                ServerQueryResult qryResult = srvResult.Service.SetDocsSigns(settParams.connectionString, m_docCode, m_docLinks, m_checksArr);
                if (!qryResult.Success)
                    ClientLogger.Error(string.Format("Ошибка на сервисе при сохранении аналитических признаков. {0}", qryResult.LogMessage));

                return qryResult;
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка сохранения значений аналитических признаков через Web-сервис", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }

        /// <summary>
        /// All three fields must be assigned before the layer runs; m_checksArr keeps the last
        /// saved checks after this call returns.
        /// </summary>
        public static ServerResult SaveSigns(string code, string[] links, string[][] checks)
        {
            try
            {
                ClientLogger.Debug("Сохраняем значения аналитических признаков");

                m_docCode = code;
                m_docLinks = links;
                m_checksArr = checks;

                FunctionCallLayer layer = new FunctionCallLayer(SaveSignsDirect, SaveSignsByWebService);
                return SettingsManager.LoadSettingsObject(layer);
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка сохранения аналитических признаков.", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }

        }

        #endregion Запись

        #region Автоматическая простановка

        private static ServerResult RunSignsDirect()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Sends only m_docLinks and m_undoMode; m_docCode plays no part in automatic assignment.
        /// </summary>
        private static ServerResult RunSignsByWebService()
        {
            try
            {
                if (m_undoMode)
                    ClientLogger.Debug("Откат автоматической простановки значений аналитических признаков через Web-сервис");
                else
                    ClientLogger.Debug("Автоматически проставляем значения аналитических признаков через Web-сервис");

                SettingsManagerParams settParams = DocumentSettingsCommon.CreateSettingsManagerParams();

                ServerGetResult srvResult = ServiceWrapper.GetService(settParams.connectionString);
                if (!srvResult.Success)
                    return srvResult;

                // m_undoMode selects between applying and undoing the automatic assignment on the
                // service side.
                ServerQueryResult qryResult = srvResult.Service.AutoSetDocsSigns(settParams.connectionString, m_docLinks, m_undoMode);
                if (!qryResult.Success)
                    ClientLogger.Error(string.Format("Ошибка на сервисе при автоматической простановке аналитических признаков{0}", qryResult.LogMessage));
                return qryResult;
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка автоматической простановки(отмены) аналитических признаков через Web-сервис", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }

        /// <summary>
        /// Returns null when the user declines or there is nothing to process, so null means no
        /// service call was made, unlike a ServerResult with Success false. With links null it asks
        /// whether to process all documents and builds the list from the grid. With a selection it
        /// only asks for confirmation, and only an explicit No cancels. The dialogs and the link
        /// gathering run outside the try, so exceptions there reach the caller.
        /// </summary>
        public static ServerResult RunSigns(DocumentList docList, string[] links, bool undoMode)
        {
            if (links == null)
            {
                DialogResult answer = MessageBox.Show("Документы не выбраны. Проставить аналитические признаки для всех документов", "Ошибка", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (answer != DialogResult.Yes)
                    return null;

                // A non-string result from GetAllLinks becomes null through the as cast.
                string allLinks = GridUtilities.GetAllLinks(docList, docList.Grid) as string;
                if (Misc.IsStringEmpty(allLinks))
                {
                    MessageBox.Show("Нет документов для выбора", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                // The links string is split on commas, for example "12,15,20" becomes
                // {"12","15","20"}.
                links = allLinks.Split(',');
            }
            else
            {
                DialogResult answer = MessageBox.Show("Проставить аналитические признаки для выбранных документов", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (answer == DialogResult.No)
                    return null;
            }

            try
            {
                if (undoMode)
                    ClientLogger.Debug("Откат автоматической простановки значений аналитических признаков");
                else
                    ClientLogger.Debug("Автоматически проставляем значения аналитических признаков");

                // Both fields are assigned only after confirmation, so a cancelled run leaves the
                // previous values in place.
                m_docLinks = links;
                m_undoMode = undoMode;

                FunctionCallLayer layer = new FunctionCallLayer(RunSignsDirect, RunSignsByWebService);
                return SettingsManager.LoadSettingsObject(layer);
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка автоматической простановки(отмены) аналитических признаков. ", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }
        #endregion Автоматическая простановка

        #region Сброс

        private static ServerResult ResetSignsDirect()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Sends only m_docLinks to ResetDocsSigns; a failure is logged and the result is returned
        /// unchanged.
        /// </summary>
        private static ServerResult ResetSignsByWebService()
        {
            try
            {
                ClientLogger.Debug("Сброс аналитических признаков через web-сервис");

                SettingsManagerParams settParams = DocumentSettingsCommon.CreateSettingsManagerParams();

                ServerGetResult srvResult = ServiceWrapper.GetService(settParams.connectionString);
                if (!srvResult.Success)
                    return srvResult;

                ServerQueryResult qryResult = srvResult.Service.ResetDocsSigns(settParams.connectionString, m_docLinks);
                if (!qryResult.Success)
                    ClientLogger.Error(string.Format("Ошибка на сервисе при сбросе аналитических признаков{0}", qryResult.LogMessage));
                return qryResult;
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка сброса значений аналитических признаков через Web-сервис", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }

        /// <summary>
        /// Follows the same confirmation and link-gathering steps as RunSigns, including the null
        /// return on cancel, then resets the signs for the chosen links through the layer.
        /// </summary>
        public static ServerResult ResetSigns(DocumentList docList, string[] links)
        {
            if (links == null)
            {
                DialogResult answer = MessageBox.Show("Документы не выбраны. Сбросить аналитические признаки для всех документов?", "Ошибка", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (answer != DialogResult.Yes)
                    return null;

                string allLinks = GridUtilities.GetAllLinks(docList, docList.Grid) as string;
                if (Misc.IsStringEmpty(allLinks))
                {
                    MessageBox.Show("Нет документов для выбора", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                links = allLinks.Split(',');
            }
            else
            {
                DialogResult answer = MessageBox.Show("Сбросить аналитические признаки для выбранных документов?", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (answer == DialogResult.No)
                    return null;
            }

            try
            {
                ClientLogger.Debug("Сбрасываем значения аналитических признаков");

                m_docLinks = links;
                FunctionCallLayer layer = new FunctionCallLayer(ResetSignsDirect, ResetSignsByWebService);
                return SettingsManager.LoadSettingsObject(layer);
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка сброса значений аналитических признаков.", exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }
        #endregion Сброс
    }
}
