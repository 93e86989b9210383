using VALSANO.Web.SmartBudget.KSBase;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Разбор строки вызова плагина "Файл.Класс(аргументы)"
    /// </summary>
    public class PluginCallTests
    {
        [Fact]
        public void CallStringGivesAssemblyPartAndArgumentsWithQuotedCommas()
        {
            string script;
            string[] args = Utils.ExtractPluginArguments("SmartBudget.AddDocAlias(GRID1, DOC_X, 'hdr,tbl', 'hdr,tbl2', \"a, b\", '')", out script);
            Assert.Equal("SmartBudget.AddDocAlias", script);
            Assert.Equal(new[] { "GRID1", "DOC_X", "hdr,tbl", "hdr,tbl2", "a, b", "" }, args);

            Assert.Empty(Utils.ExtractPluginArguments("SmartBudget.SaveDocument", out script));
            Assert.Equal("SmartBudget.SaveDocument", script);
            Assert.Empty(Utils.ExtractPluginArguments("SmartBudget.CloseDocument()", out script));
            Assert.Equal("SmartBudget.CloseDocument", script);

            Utils.ExtractPluginArguments("", out script);
            Assert.Null(script);
        }
    }
}
