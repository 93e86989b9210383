/*
 * Checks LoginManager.TestConnection when no service is listening. The web service and the SQL
 * connection both fail, and offline work is allowed only after the connection string has been
 * saved, and only while the current password matches the saved one. Each test builds its own
 * ClientSettingsScope from the shared ServerFixture and disposes it afterwards.
 */
using System;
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
        private readonly ClientSettingsScope m_settings;

        public LoginManagerTests(ServerFixture servers)
        {
            m_settings = new ClientSettingsScope(servers);
        }

        public void Dispose()
        {
            m_settings.Dispose();
        }

        [Fact]
        public void NothingListeningFailsAndAllowsOfflineOnlyWithStoredProfile()
        {
            // FreePort returns a port that nobody listens on, so this service address cannot be
            // reached.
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
