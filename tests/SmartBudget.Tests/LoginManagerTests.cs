using System;
using System.IO;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Проверка соединения при входе (LoginManager.TestConnection) через веб-службу
    /// и заместитель SQL Server
    /// </summary>
    [Collection("Servers")]
    public class LoginManagerTests : IDisposable
    {
        private readonly ServerFixture m_servers;
        private readonly string m_dataPath = Path.Combine(Path.GetTempPath(), "sblogin_" + Guid.NewGuid().ToString("N"));
        private readonly string m_oldDataPath = SmartClientSettings.DataPath;
        private readonly string m_oldAppServer = SmartClientSettings.AppServer;
        private readonly string m_oldSqlServer = SmartClientSettings.SqlServer;

        public LoginManagerTests(ServerFixture servers)
        {
            m_servers = servers;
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

        [Fact]
        public void RightPasswordConnects()
        {
            SmartClientSettings.Password = "budget";

            LoginResult result = LoginManager.TestConnection();

            Assert.True(result.WebServiceAccessible);
            Assert.Equal(SqlConnectResult.Success, result.SqlConnectResult);
        }

        [Fact]
        public void WrongPasswordFailsLoginWithoutOfflineWork()
        {
            SmartClientSettings.Password = "wrong";
            SmartClientSettings.SaveConnectionString();

            LoginResult result = LoginManager.TestConnection();

            Assert.True(result.WebServiceAccessible);
            Assert.Equal(SqlConnectResult.LoginFailed, result.SqlConnectResult);
            Assert.Contains("budget", result.SqlConnectErrorMessage);
            Assert.False(result.AllowOffline);
        }

        [Fact]
        public void NothingListeningFailsAndAllowsOfflineOnlyWithStoredProfile()
        {
            SmartClientSettings.AppServer = string.Format("http://127.0.0.1:{0}/KSSmartService.asmx", ServerFixture.FreePort());
            SmartClientSettings.Password = "budget";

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
