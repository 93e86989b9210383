using System;
using System.Data;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Итог MySummary по строкам грида, привязанного к таблице, в том порядке вызовов, в каком
    /// грид считает пользовательский итог
    /// </summary>
    public class SummaryTests
    {
        private static DataTable Lines(bool withInc, params object[] incAndAmount)
        {
            DataTable table = new DataTable("LINES");
            if (withInc)
                table.Columns.Add("INC", typeof(int));
            table.Columns.Add("SUMMA", typeof(decimal));
            for (int i = 0; i < incAndAmount.Length; i += 2)
            {
                if (withInc)
                    table.Rows.Add(incAndAmount[i], incAndAmount[i + 1]);
                else
                    table.Rows.Add(incAndAmount[i + 1]);
            }
            return table;
        }

        private static object Summarize(DataTable table)
        {
            using (Form form = new Form())
            {
                UltraGrid grid = new UltraGrid();
                form.Controls.Add(grid);
                grid.DataSource = table;
                Type summaryType = typeof(ClientLogger).Assembly.GetType("VALSANO.Web.SmartBudget.Forms.MySummary");
                ICustomSummaryCalculator calculator = (ICustomSummaryCalculator)Activator.CreateInstance(summaryType, true);
                SummarySettings settings = new SummarySettings(grid.DisplayLayout.Bands[0].Columns["SUMMA"]);

                calculator.BeginCustomSummary(settings, grid.Rows);
                foreach (UltraGridRow row in grid.Rows)
                    calculator.AggregateCustomSummary(settings, row);
                return calculator.EndCustomSummary(settings, grid.Rows);
            }
        }

        [Fact]
        public void AddsOnlyRowsWhoseIncIsZero()
        {
            // an empty amount in a counted row is dropped without error
            DataTable table = Lines(true, 0, 10m, 1, 20m, 0, 30m, 0, DBNull.Value);

            Assert.Equal(40d, Summarize(table));
        }

        [Fact]
        public void WithoutIncColumnNothingIsAdded()
        {
            Assert.Equal(0d, Summarize(Lines(false, null, 10m, null, 20m)));
        }
    }
}
