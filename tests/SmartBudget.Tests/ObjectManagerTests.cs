/*
 * Checks how ObjectManager loads the navigator tree for a TreeManager. A cached navigator.xml wins
 * unless loading is forced, and a forced or cache-less load goes to the service and writes the
 * cache. In offline mode only the cache is read, and an unreachable service leaves a failure
 * message in the manager's result. The constructor turns online mode on and ForceNavigator off;
 * Dispose turns online mode back on because one test switches it off.
 */
using System;
using System.Data;
using System.IO;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Загрузка навигатора (TreeManager) менеджером объектов: из кэша, с веб-службы при
    /// принудительной загрузке или без кэша (с записью кэша), без связи - только из кэша.
    /// </summary>
    [Collection("Servers")]
    public class ObjectManagerTests : IDisposable
    {
        private readonly ClientSettingsScope m_settings;

        public ObjectManagerTests(ServerFixture servers)
        {
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            SmartClientSettings.ForceNavigator = false;
            ObjectManager.IsOnline = true;
        }

        public void Dispose()
        {
            ObjectManager.IsOnline = true;
            m_settings.Dispose();
        }

        /// <summary>
        /// Узел навигатора в данных заместителя SQL Server
        /// </summary>
        private const string PaymentOrders = "Платёжные поручения";

        private static string CacheFile
        {
            // This is the path the tests serialize to and delete, and the assertions show that the
            // manager reads and writes the same file.
            get { return Mapper.FilePath("navigator.xml"); }
        }

        /// <summary>
        /// Кэш навигатора с одним узлом
        /// </summary>
        private static void WriteCache()
        {
            // A single row whose name cannot come from the service, so seeing it proves the cache
            // was used.
            DataTable cached = new DataTable("navigator");
            cached.Columns.Add("LINK", typeof(int));
            cached.Columns.Add("NAME", typeof(string));
            cached.Rows.Add(1, "Из кэша");
            ObjectSerializer.Serialize(CacheFile, cached);
        }

        private static DataTable Load(bool forced)
        {
            TreeManager tree = TreeManager.GetTreeManager();
            tree.ManagerParams.isDownloadForced = forced;
            ObjectManager manager = ObjectManager.PrepareManager(tree);
            // PrepareManager can return null, as the offline test shows, so null is passed on
            // instead of dereferenced.
            return manager == null ? null : manager.GetManagedObject() as DataTable;
        }

        [Fact]
        public void CacheFirstServiceWhenForcedOrCacheMissing()
        {
            WriteCache();
            Assert.Equal("Из кэша", Load(false).Rows[0]["NAME"]);

            DataTable forced = Load(true);
            Assert.Equal(PaymentOrders, forced.Select("LINK = 101")[0]["NAME"]);
            // The forced load rewrites the cache with as many rows as it returned.
            Assert.Equal(forced.Rows.Count, ((DataTable)ObjectSerializer.Deserialize(CacheFile, typeof(DataTable))).Rows.Count);

            File.Delete(CacheFile);
            Assert.Equal(PaymentOrders, Load(false).Select("LINK = 101")[0]["NAME"]);
            // Without a cache, a normal load falls back to the service and writes the cache.
            Assert.True(File.Exists(CacheFile));
        }

        [Fact]
        public void OfflineLoadsOnlyFromTheCache()
        {
            WriteCache();
            ObjectManager.IsOnline = false;

            // Even a forced load reads the cache when offline.
            Assert.Equal("Из кэша", Load(true).Rows[0]["NAME"]);

            File.Delete(CacheFile);
            TreeManager tree = TreeManager.GetTreeManager();
            // Offline with no cache, PrepareManager returns null and leaves the failure in
            // ManagerParams.Result.
            Assert.Null(ObjectManager.PrepareManager(tree));
            Assert.False(tree.ManagerParams.Result.Success);
        }

        [Fact]
        public void UnreachableServiceLeavesFailureForTheUser()
        {
            SmartClientSettings.AppServer = string.Format("http://127.0.0.1:{0}/KSSmartService.asmx", ServerFixture.FreePort());
            TreeManager tree = TreeManager.GetTreeManager();

            Assert.Null(ObjectManager.PrepareManager(tree).GetManagedObject());
            Assert.False(tree.ManagerParams.Result.Success);
            Assert.Contains("Нет связи с сервером приложений", tree.ManagerParams.Result.UserMessage);
        }
    }
}
