using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Тесты, работающие с одной парой запущенных серверов (<see cref="ServerFixture"/>).
    /// </summary>
    [CollectionDefinition("Servers")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
