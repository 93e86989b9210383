using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using Xunit;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Элементы формы и служебные операции над гридами списков
    /// </summary>
    public class ControlsTests
    {
        /// <summary>
        /// Список документов, как его показывает грид: колонка отметки и линки
        /// </summary>
        private static DataTable DocumentRows(params int[] links)
        {
            DataTable table = new DataTable("LIST");
            table.Columns.Add("CHECKED", typeof(bool));
            table.Columns.Add("LINK", typeof(int));
            table.Columns.Add("NUMBER", typeof(string));
            foreach (int link in links)
                table.Rows.Add(false, link, "N" + link);
            return table;
        }

        private static bool[] Checks(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => (bool)r["CHECKED"]).ToArray();
        }

        /// <summary>
        /// Вызов плагина, как его делает панель инструментов списка: GRID - грид списка, CODE - код объекта
        /// </summary>
        private static void RunListTool(string callString, UltraGrid grid, string code)
        {
            Utils.ExecutePlugin(callString, (name, tool, args) => name == "GRID" ? (object)grid : name == "CODE" ? code : null, "");
        }

        [Fact]
        public void CheckToolsMarkRowsOfTheBoundTable()
        {
            DataTable table = DocumentRows(10, 11, 12, 13, 14);
            using (Form form = new Form())
            {
                UltraGrid grid = new UltraGrid();
                form.Controls.Add(grid);
                grid.DataSource = table;

                RunListTool("SmartBudget.GridSelectAll()", grid, null);
                Assert.Equal(new[] { true, true, true, true, true }, Checks(table));

                RunListTool("SmartBudget.GridUnSelectAll()", grid, null);
                grid.Rows[1].Cells["CHECKED"].Value = true;
                RunListTool("SmartBudget.GridSelectInverse()", grid, null);
                Assert.Equal(new[] { true, false, true, true, true }, Checks(table));

                GridUtilities.SetAllChecks(grid, false);
                grid.ActiveRow = grid.Rows[2];
                RunListTool("SmartBudget.GridCheckFromStartTillCurrent()", grid, null);
                Assert.Equal(new[] { true, true, true, false, false }, Checks(table));

                GridUtilities.SetAllChecks(grid, false);
                RunListTool("SmartBudget.GridCheckFromCurrenttTillEnd()", grid, null);
                Assert.Equal(new[] { false, false, true, true, true }, Checks(table));
            }
        }

        [Fact]
        public void CheckBetweenFillsTheGapAndLinksFindTheirRows()
        {
            DataTable table = DocumentRows(10, 11, 12, 13, 14);
            using (Form form = new Form())
            {
                UltraGrid grid = new UltraGrid();
                form.Controls.Add(grid);
                grid.DataSource = table;
                grid.Rows[1].Cells["CHECKED"].Value = true;
                grid.Rows[3].Cells["CHECKED"].Value = true;

                RunListTool("SmartBudget.GridCheckBeetwenSelected()", grid, null);
                Assert.Equal(new[] { false, true, true, true, false }, Checks(table));

                UltraGridRow[] rows = GridUtilities.GetRowsByLinks(grid, "LINK", new[] { "14", "10", "99" });
                Assert.Equal(new[] { 10, 14 }, rows.Select(r => (int)r.Cells["LINK"].Value).ToArray());

                GridUtilities.BlockRowsByLinks(grid, "LINK", new[] { "12" });
                Assert.False((bool)table.Rows[2]["CHECKED"]);
            }
        }

        [Fact]
        public void SavedGridLayoutOfAnObjectIsAppliedToItsNextList()
        {
            string oldDataPath = SmartClientSettings.DataPath;
            SmartClientSettings.DataPath = Path.Combine(Path.GetTempPath(), "sbcontrols_" + Guid.NewGuid().ToString("N"));
            try
            {
                using (Form form = new Form())
                {
                    UltraGrid grid = new UltraGrid();
                    form.Controls.Add(grid);
                    grid.DataSource = DocumentRows(1, 2);
                    grid.DisplayLayout.Bands[0].Columns["NUMBER"].Hidden = true;
                    RunListTool("SmartBudget.SaveGridSettings()", grid, "DOCUMENTS_TEST");

                    UltraGrid next = new UltraGrid();
                    form.Controls.Add(next);
                    next.DataSource = DocumentRows(3);
                    new GridSettings().LoadGridSettings(next, "DOCUMENTS_TEST");
                    Assert.True(next.DisplayLayout.Bands[0].Columns["NUMBER"].Hidden);

                    // другой объект своей раскладки не имеет
                    UltraGrid other = new UltraGrid();
                    form.Controls.Add(other);
                    other.DataSource = DocumentRows(4);
                    new GridSettings().LoadGridSettings(other, "DOCUMENTS_OTHER");
                    Assert.False(other.DisplayLayout.Bands[0].Columns["NUMBER"].Hidden);
                }
            }
            finally
            {
                if (Directory.Exists(SmartClientSettings.DataPath))
                    Directory.Delete(SmartClientSettings.DataPath, true);
                SmartClientSettings.DataPath = oldDataPath;
            }
        }
    }
}
