using System;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Получение прокси веб-службы для сервера приложений из настроек (ServiceWrapper)
    /// </summary>
    [Collection("Servers")]
    public class ServiceWrapperTests : IDisposable
    {
        private readonly string m_oldAppServer = SmartClientSettings.AppServer;
        private readonly string m_oldSqlServer = SmartClientSettings.SqlServer;

        public ServiceWrapperTests(ServerFixture servers)
        {
            SmartClientSettings.AppServer = servers.ServiceUrl;
            SmartClientSettings.SqlServer = "127.0.0.1," + servers.SqlPort;
            SmartClientSettings.DataBase = "SmartBudget";
            SmartClientSettings.UserName = "budget";
            SmartClientSettings.Password = "wrong";
        }

        public void Dispose()
        {
            SmartClientSettings.AppServer = m_oldAppServer;
            SmartClientSettings.SqlServer = m_oldSqlServer;
        }

        [Fact]
        public void ConfirmedServiceAlsoChecksTheDatabase()
        {
            ServerGetResult reachable = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
            ServerGetResult confirmed = ServiceWrapper.GetServiceConfirmed(SmartClientSettings.ConnectionString);

            Assert.True(reachable.Success);
            Assert.Equal(SmartClientSettings.AppServer, reachable.Service.Url);
            Assert.False(confirmed.Success);
            Assert.Null(confirmed.Service);
            Assert.Contains("Не удалось установить соединение с базой данных", confirmed.UserMessage);
            Assert.Contains("budget", confirmed.UserMessage);
        }
    }
}
