// Stands in for Infragistics: exports the rows a grid shows to an .xls file.
using System.Collections.Generic;
using System.Drawing;
using Infragistics.Excel;

namespace Infragistics.Win.UltraWinGrid.ExcelExport
{
    /// <summary>Выгрузка грида в Excel: видимые колонки корневой полосы, строки в порядке показа.</summary>
    public class UltraGridExcelExporter
    {
        /// <summary>Записывает заголовки и строки грида (с дочерними строками) в файл .xls.</summary>
        public Workbook Export(UltraGrid grid, string fileName)
        {
            Workbook workbook = new Workbook();
            Worksheet sheet = workbook.Worksheets.Add("Лист1");
            List<UltraGridColumn> columns = new List<UltraGridColumn>();
            if (grid.DisplayLayout.Bands.Count > 0)
            {
                UltraGridColumn column = grid.DisplayLayout.Bands[0].Columns.Count > 0
                    ? grid.DisplayLayout.Bands[0].Columns[0].GetRelatedVisibleColumn(VisibleRelation.First) : null;
                for (; column != null; column = column.GetRelatedVisibleColumn(VisibleRelation.Next)) columns.Add(column);
            }
            for (int i = 0; i < columns.Count; i++)
            {
                WorksheetCell header = sheet.Rows[0].Cells[i];
                header.Value = columns[i].Header.Caption;
                header.CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                header.CellFormat.FillPattern = FillPatternStyle.Solid;
                header.CellFormat.FillPatternForegroundColor = Color.LightGray;
                sheet.Columns[i].Width = System.Math.Max(10, columns[i].Width / 7) * 256;
            }
            int rowIndex = 1;
            WriteRows(sheet, grid.Rows, columns, ref rowIndex);
            BIFF8Writer.WriteWorkbookToFile(workbook, fileName);
            return workbook;
        }

        private static void WriteRows(Worksheet sheet, RowsCollection rows, List<UltraGridColumn> columns, ref int rowIndex)
        {
            foreach (UltraGridRow row in rows)
            {
                if (row.Hidden || row.FilteredOut) continue;
                for (int i = 0; i < columns.Count; i++)
                {
                    // Rows of child bands are written under the root band's columns, matched by
                    // key, and a column key the child band lacks leaves that cell empty;
                    // Infragistics instead exports each child band with its own column headers.
                    int index = row.Band.Columns.IndexOf(columns[i].Key);
                    if (index < 0) continue;
                    UltraGridCell cell = row.Cells[index];
                    object value = cell.Value;
                    sheet.Rows[rowIndex].Cells[i].Value = value is decimal || value is double || value is int || value is long ? value : (object)cell.DisplayText;
                }
                rowIndex++;
                foreach (UltraGridChildBand child in row.ChildBands.Items)
                {
                    if (!child.Band.Hidden) WriteRows(sheet, child.Rows, columns, ref rowIndex);
                }
            }
        }
    }
}
