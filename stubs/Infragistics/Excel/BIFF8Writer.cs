// Stands in for Infragistics: writes a workbook as an Excel 97-2003 .xls file (BIFF8) through NPOI.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Infragistics.Excel
{
    /// <summary>Запись книги в файл .xls (BIFF8).</summary>
    public static class BIFF8Writer
    {
        /// <summary>Записывает книгу в файл.</summary>
        public static void WriteWorkbookToFile(Workbook workbook, string fileName)
        {
            HSSFWorkbook book = new HSSFWorkbook();
            Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                ISheet target = book.CreateSheet(sheet.Name);
                foreach (KeyValuePair<int, WorksheetRow> row in sheet.Rows.Items)
                {
                    IRow targetRow = target.CreateRow(row.Key);
                    foreach (KeyValuePair<int, WorksheetCell> cell in row.Value.Cells.Items)
                    {
                        ICell targetCell = targetRow.CreateCell(cell.Key);
                        SetValue(targetCell, cell.Value.Value);
                        if (cell.Value.FormatIfAny != null) targetCell.CellStyle = GetStyle(book, styles, cell.Value.FormatIfAny);
                    }
                }
                foreach (KeyValuePair<int, WorksheetColumn> column in sheet.Columns.Items)
                {
                    if (column.Value.Width > 0) target.SetColumnWidth(column.Key, Math.Min(column.Value.Width, 255 * 256));
                }
            }
            using (FileStream stream = File.Create(fileName))
            {
                book.Write(stream);
            }
        }

        private static void SetValue(ICell cell, object value)
        {
            if (value == null || value == DBNull.Value) return;
            if (value is DateTime)
            {
                // A DateTime is written as text in the current culture's short date format, unlike
                // Infragistics, which stores it in the cell as an Excel date value.
                cell.SetCellValue(((DateTime)value).ToString("d"));
            }
            else if (value is bool)
            {
                cell.SetCellValue((bool)value);
            }
            else if (value is IConvertible && !(value is string) && !(value is char))
            {
                cell.SetCellValue(Convert.ToDouble(value));
            }
            else
            {
                cell.SetCellValue(value.ToString());
            }
        }

        private static ICellStyle GetStyle(HSSFWorkbook book, Dictionary<string, ICellStyle> styles, WorksheetCellFormat format)
        {
            ICellStyle style;
            if (styles.TryGetValue(format.Key, out style)) return style;
            style = book.CreateCellStyle();
            style.BorderBottom = ToBorder(format.BottomBorderStyle);
            style.BorderLeft = ToBorder(format.LeftBorderStyle);
            style.BorderRight = ToBorder(format.RightBorderStyle);
            style.BorderTop = ToBorder(format.TopBorderStyle);
            if (format.FillPattern == FillPatternStyle.Solid)
            {
                style.FillPattern = FillPattern.SolidForeground;
                System.Drawing.Color color = format.FillPatternForegroundColor;
                style.FillForegroundColor = book.GetCustomPalette().FindSimilarColor(color.R, color.G, color.B).Indexed;
            }
            if (format.Bold != ExcelDefaultableBoolean.Default || format.Height > 0)
            {
                IFont font = book.CreateFont();
                font.IsBold = format.Bold == ExcelDefaultableBoolean.True;
                if (format.Height > 0) font.FontHeight = format.Height;
                style.SetFont(font);
            }
            styles.Add(format.Key, style);
            return style;
        }

        private static BorderStyle ToBorder(CellBorderLineStyle style)
        {
            switch (style)
            {
                case CellBorderLineStyle.Thin: return BorderStyle.Thin;
                case CellBorderLineStyle.Medium: return BorderStyle.Medium;
                case CellBorderLineStyle.Thick: return BorderStyle.Thick;
                default: return BorderStyle.None;
            }
        }
    }
}
