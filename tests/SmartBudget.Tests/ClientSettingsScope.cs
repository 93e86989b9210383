/*
 * Points the client settings at the running test servers for one test and gives the test its own
 * data folder under the temp path. The old data path, application server and SQL server are
 * captured in the field initializers, which run before the constructor overwrites them. Dispose
 * writes those three back and deletes the folder if it was created.
 */
using System;
using System.IO;
using VALSANO.Web.SmartBudget.KSCommon;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Настройки клиента, направленные на запущенные заместители, и своя папка данных;
    /// по окончании прежние настройки возвращаются, папка удаляется
    /// </summary>
    public sealed class ClientSettingsScope : IDisposable
    {
        /// <summary>
        /// A new GUID in N form, 32 hex digits without dashes, gives each scope a separate folder,
        /// so repeated or parallel scopes do not share data.
        /// </summary>
        private readonly string m_dataPath = Path.Combine(Path.GetTempPath(), "sbclient_" + Guid.NewGuid().ToString("N"));
        private readonly string m_oldDataPath = SmartClientSettings.DataPath;
        private readonly string m_oldAppServer = SmartClientSettings.AppServer;
        private readonly string m_oldSqlServer = SmartClientSettings.SqlServer;

        public ClientSettingsScope(ServerFixture servers)
        {
            SmartClientSettings.DataPath = m_dataPath;
            SmartClientSettings.AppServer = servers.ServiceUrl;
            SmartClientSettings.SqlServer = "127.0.0.1," + servers.SqlPort;
            SmartClientSettings.DataBase = "SmartBudget";
            SmartClientSettings.UserName = "budget";
        }

        public void Dispose()
        {
            SmartClientSettings.DataPath = m_oldDataPath;
            SmartClientSettings.AppServer = m_oldAppServer;
            SmartClientSettings.SqlServer = m_oldSqlServer;
            if (Directory.Exists(m_dataPath))
                Directory.Delete(m_dataPath, true);
        }
    }
}
