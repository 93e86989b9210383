using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Загрузка управляемого объекта (схема БК) менеджером объектов: кэш, сервис, автономная работа.
    /// Сервер не запущен: адрес сервиса указывает на свободный порт.
    /// </summary>
    public class ObjectManagerTests : IDisposable
    {
        private readonly string m_dataPath = Path.Combine(Path.GetTempPath(), "sbom_" + Guid.NewGuid().ToString("N"));
        private readonly string m_oldDataPath = SmartClientSettings.DataPath;
        private readonly string m_oldAppServer = SmartClientSettings.AppServer;

        public ObjectManagerTests()
        {
            SmartClientSettings.DataPath = m_dataPath;
            SmartClientSettings.AppServer = string.Format("http://127.0.0.1:{0}/KSSmartService.asmx", FreePort());
            ObjectManager.IsOnline = true;
        }

        public void Dispose()
        {
            ObjectManager.IsOnline = true;
            SmartClientSettings.DataPath = m_oldDataPath;
            SmartClientSettings.AppServer = m_oldAppServer;
            if (Directory.Exists(m_dataPath))
                Directory.Delete(m_dataPath, true);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static BudgetClassificationSchema CachedSchema()
        {
            DataSet cached = new DataSet("BK");
            DataTable level = cached.Tables.Add("Table");
            level.Columns.Add("OBJ_CODE", typeof(string));
            level.Rows.Add("KBK");
            BudgetClassificationSchema schema = new BudgetClassificationSchema();
            ObjectSerializer.Serialize(schema.ManagerParams.fileName, cached);
            return schema;
        }

        [Fact]
        public void CachedObjectIsLoadedFromCacheWithoutTheService()
        {
            BudgetClassificationSchema schema = CachedSchema();

            DataSet loaded = ObjectManager.PrepareManager(schema).GetManagedObject() as DataSet;

            Assert.NotNull(loaded);
            Assert.Equal("KBK", loaded.Tables[0].Rows[0]["OBJ_CODE"]);
            Assert.Same(loaded, schema.Fields);
            Assert.Null(schema.ManagerParams.Result);
        }

        [Fact]
        public void ForcedDownloadOrMissingCacheGoesToTheService()
        {
            BudgetClassificationSchema forced = CachedSchema();
            forced.ManagerParams.isDownloadForced = true;
            BudgetClassificationSchema uncached = new BudgetClassificationSchema();
            File.Delete(uncached.ManagerParams.fileName);

            foreach (BudgetClassificationSchema schema in new[] { forced, uncached })
            {
                Assert.Null(ObjectManager.PrepareManager(schema).GetManagedObject());
                Assert.False(schema.ManagerParams.Result.Success);
                Assert.Contains("Нет связи с сервером приложений", schema.ManagerParams.Result.UserMessage);
            }
        }

        [Fact]
        public void OfflineLoadsOnlyFromTheCache()
        {
            BudgetClassificationSchema forced = CachedSchema();
            forced.ManagerParams.isDownloadForced = true;
            ObjectManager.IsOnline = false;

            Assert.NotNull(ObjectManager.PrepareManager(forced).GetManagedObject() as DataSet);
            Assert.Null(forced.ManagerParams.Result);

            File.Delete(forced.ManagerParams.fileName);
            Assert.Null(ObjectManager.PrepareManager(forced));
            Assert.False(forced.ManagerParams.Result.Success);
        }
    }
}
