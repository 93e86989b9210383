using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Проверка соединения при входе (LoginManager.TestConnection)
    /// </summary>
    public class LoginManagerTests : IDisposable
    {
        private readonly string m_dataPath = Path.Combine(Path.GetTempPath(), "sblogin_" + Guid.NewGuid().ToString("N"));
        private readonly string m_oldDataPath = SmartClientSettings.DataPath;
        private readonly string m_oldAppServer = SmartClientSettings.AppServer;
        private readonly string m_oldUser = SmartClientSettings.UserName;
        private readonly string m_oldPassword = SmartClientSettings.Password;

        public LoginManagerTests()
        {
            SmartClientSettings.DataPath = m_dataPath;
        }

        public void Dispose()
        {
            SmartClientSettings.DataPath = m_oldDataPath;
            SmartClientSettings.AppServer = m_oldAppServer;
            SmartClientSettings.UserName = m_oldUser;
            SmartClientSettings.Password = m_oldPassword;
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

        [Fact]
        public void UnreachableServiceFailsAndAllowsOfflineOnlyWithStoredProfile()
        {
            SmartClientSettings.AppServer = string.Format("http://127.0.0.1:{0}/KSSmartService.asmx", FreePort());
            SmartClientSettings.UserName = "budget";
            SmartClientSettings.Password = "secret";

            LoginResult result = LoginManager.TestConnection();

            Assert.False(result.WebServiceAccessible);
            Assert.Equal(SqlConnectResult.Failed, result.SqlConnectResult);
            Assert.False(result.AllowOffline);

            SmartClientSettings.SaveConnectionString();
            Assert.True(LoginManager.TestConnection().AllowOffline);

            SmartClientSettings.Password = "other";
            Assert.False(LoginManager.TestConnection().AllowOffline);
        }
    }
}
