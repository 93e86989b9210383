/*
 * Loads a managed object either from its file cache or from the web service, with IsOnline as a
 * process-wide switch that rules out the service. PrepareManager is the only way to get an
 * instance and refuses objects without parameters, or without a cache file when offline, recording
 * the reason in ManagerParams.Result. GetManagedObject picks cache or service on each call;
 * GetManagedAsync and GetManagedWithProgress run it on a BackgroundWorker and report through
 * ObjectRecieved or by closing the wait window. Load errors are logged and turned into a null
 * result with a failure object in ManagerParams.Result, which callers read. A service load is
 * written back to the cache unless the object rewrote its cache file itself.
 */
using System;
using System.ComponentModel;
using System.IO;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Загрузчик управляемых объектов: из файлового кэша, если загрузка не принудительная,
    /// иначе с веб-сервиса с записью в кэш; без связи с сервером - только из кэша
    /// </summary>
    public class ObjectManager
    {
        #region Fields

        /// <summary>
        /// Клиент работает с сервером (иначе - только с кэшем)
        /// </summary>
        public static bool IsOnline = true;

        /// <summary>
        /// Состояние менеджера
        /// </summary>
        public static ObjectManagerState State;

        private readonly IManagableObject m_managedObject;

        #endregion

        #region Events

        /// <summary>
        /// Объект загружен (GetManagedAsync)
        /// </summary>
        public event ObjectLoadedHandler ObjectRecieved;

        #endregion

        #region Constructors

        /// <summary>
        /// Private so every manager passes the checks in PrepareManager.
        /// </summary>
        private ObjectManager(IManagableObject managedObject)
        {
            m_managedObject = managedObject;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Загружаемый объект
        /// </summary>
        public IManagableObject ManagedObject
        {
            get { return m_managedObject; }
        }

        #endregion

        #region Public

        /// <summary>
        /// Менеджер для объекта; null - объект загрузить нельзя
        /// (нет параметров, либо нет связи с сервером и нет кэша)
        /// </summary>
        public static ObjectManager PrepareManager(IManagableObject managable)
        {
            if (managable == null || managable.ManagerParams == null)
            {
                ClientLogger.Error("Менеджер объектов: не задан объект или параметры его загрузки");
                return null;
            }
            // Offline and without a cache file the object cannot be loaded at all, so the caller
            // gets null and an explanation in Result.
            if (!IsOnline && !IsCached(managable.ManagerParams))
            {
                ClientLogger.Warn(string.Format("Автономный режим: объект отсутствует в кэше [{0}]", managable.ManagerParams.fileName));
                managable.ManagerParams.Result = ServiceWrapper.GetResultObject(null, false,
                    "Данные отсутствуют в локальном кэше, а связи с сервером нет.", string.Empty);
                return null;
            }
            return new ObjectManager(managable);
        }

        /// <summary>
        /// Синхронная загрузка объекта; null - объект не получен (причина в ManagerParams.Result)
        /// </summary>
        public object GetManagedObject()
        {
            ObjectManagerParams managerParams = m_managedObject.ManagerParams;
            // Cleared so Result reflects only this call; a cache read error stays recorded even
            // when the service then succeeds.
            managerParams.Result = null;

            // A cache file is used when download is not forced, or when it is forced but the
            // client is offline; with isDownloadForced true and IsOnline true the service is asked
            // even if the file exists.
            bool fromCache = IsCached(managerParams) && (!managerParams.isDownloadForced || !IsOnline);
            if (fromCache)
            {
                object cached = null;
                try
                {
                    cached = m_managedObject.GetFromFileCache();
                }
                catch (Exception e)
                {
                    ClientLogger.Error(string.Format("Ошибка загрузки объекта из кэша [{0}]", managerParams.fileName), e);
                    managerParams.Result = ServiceWrapper.GetResultObject(null, e);
                }
                // Online, a failed or empty cache read falls through to the service; offline,
                // whatever the cache gave is returned, possibly null.
                if (cached != null || !IsOnline)
                {
                    return cached;
                }
            }

            return GetFromService(managerParams);
        }

        /// <summary>
        /// Асинхронная загрузка; по окончании - событие ObjectRecieved
        /// в потоке, запустившем загрузку
        /// </summary>
        public void GetManagedAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();
            // GetManagedObject runs on a worker thread, so the object's loading code must not
            // touch the UI.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = GetManagedObject(); };
            // RunWorkerCompleted is raised on the synchronization context of the starting thread,
            // so subscribers can update the UI.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                object data = null;
                if (e.Error != null)
                {
                    ClientLogger.Error("Ошибка асинхронной загрузки объекта", e.Error);
                    m_managedObject.ManagerParams.Result = ServiceWrapper.GetResultObject(null, e.Error);
                }
                else
                {
                    data = e.Result;
                }
                if (ObjectRecieved != null)
                {
                    // The handler receives the managed object and the data, which is null on
                    // failure; without subscribers the result is discarded.
                    ObjectRecieved(m_managedObject, data);
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Загрузка с модальным окном ожидания (текст - ManagerParams.ProgressMessage)
        /// </summary>
        public void GetManagedWithProgress()
        {
            using (FormMessage progress = new FormMessage("Загрузка", m_managedObject.ManagerParams.ProgressMessage ?? "Получение данных..."))
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = GetManagedObject(); };
                // The return value is dropped; callers read the outcome from the managed object
                // itself and from ManagerParams.Result.
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
                {
                    if (e.Error != null)
                    {
                        ClientLogger.Error("Ошибка загрузки объекта", e.Error);
                        m_managedObject.ManagerParams.Result = ServiceWrapper.GetResultObject(null, e.Error);
                    }
                    progress.Close();
                };
                // Starting on Shown guarantees the window is open before the completion handler
                // closes it; a load finishing earlier could leave the modal window open with
                // nothing to close it.
                progress.Shown += delegate { worker.RunWorkerAsync(); };
                // ShowDialog runs a nested message loop until the worker completes, so for the
                // caller the load is synchronous while the UI stays painted.
                progress.ShowDialog();
            }
        }

        #endregion

        #region Private

        private static bool IsCached(ObjectManagerParams managerParams)
        {
            // Cache presence means only that the file exists; its age is not checked.
            return !string.IsNullOrEmpty(managerParams.fileName) && File.Exists(managerParams.fileName);
        }

        private static DateTime CacheTime(ObjectManagerParams managerParams)
        {
            // DateTime.MinValue stands for no file, so a file created during the load counts as a
            // change.
            return IsCached(managerParams) ? File.GetLastWriteTimeUtc(managerParams.fileName) : DateTime.MinValue;
        }

        /// <summary>
        /// Загрузка с веб-сервиса и запись полученного объекта в кэш
        /// </summary>
        private object GetFromService(ObjectManagerParams managerParams)
        {
            ServerGetResult serviceResult = ServiceWrapper.GetService(managerParams.connectionString);
            if (!serviceResult.Success)
            {
                // The failed lookup result explains the failure to the caller.
                managerParams.Result = serviceResult;
                return null;
            }

            // Taken before loading: if GetFromWebService writes the cache file itself, its time
            // changes (e.g. from MinValue to the write time) and the write below is skipped.
            DateTime cacheTime = CacheTime(managerParams);
            object data;
            try
            {
                data = m_managedObject.GetFromWebService(serviceResult.Service);
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка загрузки объекта с веб-сервиса", e);
                managerParams.Result = ServiceWrapper.GetResultObject(null, e);
                return null;
            }

            // объект, сам записавший свой кэш (справочник), кэш не перезаписывает
            if (data != null && managerParams.isCacheable && !string.IsNullOrEmpty(managerParams.fileName)
                && CacheTime(managerParams) == cacheTime)
            {
                try
                {
                    // A failed write is only logged; the loaded data is still returned.
                    ObjectSerializer.Serialize(managerParams.fileName, data);
                }
                catch (Exception e)
                {
                    ClientLogger.Error(string.Format("Ошибка записи объекта в кэш [{0}]", managerParams.fileName), e);
                }
            }
            return data;
        }

        #endregion
    }
}
