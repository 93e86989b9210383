// Stands in for Excel automation (Microsoft.Office.Interop.Excel running the report maker workbook): the template is filled through NPOI.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Построение отчета Excel: по описанию v_report.ini заполняет шаблон отчета данными из
    /// выгруженных DBF и открывает готовую книгу. Строка шаблона с метками [таблица.поле]
    /// повторяется для каждой записи таблицы
    /// </summary>
    public class ExcelWrapper
    {
        /// <summary>
        /// Метка поля в шаблоне: [таблица.поле]
        /// </summary>
        private static readonly Regex s_marker = new Regex(@"\[(\w+)\.(\w+)\]");

        /// <summary>
        /// Tables loaded from the ini list, keyed without regard to case; markers find their table
        /// here by the part before the dot.
        /// </summary>
        private readonly Dictionary<string, DataTable> m_tables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);

        /// <param name="xlsTemplate">книга генератора отчетов</param>
        /// <param name="iniPath">описание отчета v_report.ini</param>
        public ExcelWrapper(string xlsTemplate, string iniPath)
        {
            // All work runs in the constructor. Any failure, such as a missing ini key, an
            // unreadable template or a malformed DBF, is logged and swallowed, so the caller gets
            // no exception and no file opens.
            try
            {
                ClientLogger.Debug(string.Format("Генератор отчета {0}, описание {1}", xlsTemplate, iniPath));
                Dictionary<string, string> ini = ReadIni(iniPath);
                // TABLES is a comma list such as data,c_nastr; each name is read from name.dbf in
                // the DBF folder, and a repeated name just reads the same table again.
                foreach (string table in ini["TABLES"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    m_tables[table] = ReadDbf(Path.Combine(ini["DBF"], table + ".dbf"), table);

                string template = ini["TEMPLATE"];
                HSSFWorkbook workbook;
                using (FileStream stream = File.OpenRead(template))
                    workbook = new HSSFWorkbook(stream);
                // Every sheet is filled in the workbook read into memory; the template file on
                // disk is left unchanged.
                for (int i = 0; i < workbook.NumberOfSheets; i++)
                    FillSheet(workbook.GetSheetAt(i));

                // The result is written next to the DBF files as the template name, an underscore,
                // 14 timestamp digits and .xls, so runs in different seconds never overwrite each
                // other.
                string result = Path.Combine(ini["DBF"], string.Format("{0}_{1:yyyyMMddHHmmss}.xls",
                    Path.GetFileNameWithoutExtension(template), DateTime.Now));
                using (FileStream stream = File.Create(result))
                    workbook.Write(stream);
                ClientLogger.Debug(string.Format("Отчет сформирован: {0}", result));
                OpenFile(result);
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка формирования отчета в Excel", ex);
            }
        }

        /// <summary>
        /// Открывает файл в связанной с ним программе
        /// </summary>
        public static void OpenFile(string path)
        {
            try
            {
                // Process.Start with a file path opens it through its shell association; failures
                // are only logged.
                Process.Start(path);
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Не удалось открыть файл {0}", path), ex);
            }
        }

        #region Заполнение шаблона

        private void FillSheet(ISheet sheet)
        {
            // The loop bound is read again on every pass because ShiftRows raises LastRowNum; the
            // jump at the end skips the rows just created.
            for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                DataTable table = row == null ? null : BandTable(row);
                if (table == null)
                    continue;

                int count = table.Rows.Count;
                // With one record the template row is filled in place; with none it is kept and
                // filled once with empty values, because Math.Max(count, 1) is at least 1.
                if (count > 1)
                {
                    // Rows below are shifted down first so the copies do not overwrite them; a
                    // band on the last row has nothing below to shift.
                    if (r < sheet.LastRowNum)
                        sheet.ShiftRows(r + 1, sheet.LastRowNum, count - 1);
                    for (int k = 1; k < count; k++)
                        CopyRow(row, sheet.CreateRow(r + k));
                }
                for (int k = 0; k < Math.Max(count, 1); k++)
                    FillRow(sheet.GetRow(r + k), count == 0 ? null : table.Rows[k]);
                // Example: a band on row 5 with 3 records shifts rows 6 and below down by 2,
                // copies row 5 into 6 and 7, and fills rows 5 to 7 with records 0 to 2; r becomes
                // 7, and the loop goes on at row 8, the old row 6.
                r += Math.Max(count, 1) - 1;
            }
        }

        /// <summary>
        /// Таблица, записями которой заполняется строка (по первой метке строки)
        /// </summary>
        private DataTable BandTable(IRow row)
        {
            // Only the first marker of each string cell is tested, in cell order; the first one
            // whose table is loaded chooses the band.
            foreach (ICell cell in row.Cells)
            {
                if (cell.CellType != CellType.String)
                    continue;
                Match match = s_marker.Match(cell.StringCellValue);
                DataTable table;
                if (match.Success && m_tables.TryGetValue(match.Groups[1].Value, out table))
                    return table;
            }
            return null;
        }

        /// <summary>
        /// Carries height, style and string or numeric values; a cell of any other type gets an
        /// empty cell of the same type and style.
        /// </summary>
        private static void CopyRow(IRow source, IRow target)
        {
            target.Height = source.Height;
            foreach (ICell cell in source.Cells)
            {
                ICell copy = target.CreateCell(cell.ColumnIndex, cell.CellType);
                copy.CellStyle = cell.CellStyle;
                if (cell.CellType == CellType.String)
                    copy.SetCellValue(cell.StringCellValue);
                else if (cell.CellType == CellType.Numeric)
                    copy.SetCellValue(cell.NumericCellValue);
            }
        }

        /// <summary>
        /// Заменяет метки строки значениями записи (без записи - пустыми);
        /// ячейка из одной метки числового поля получает число
        /// </summary>
        private void FillRow(IRow row, DataRow record)
        {
            foreach (ICell cell in row.Cells)
            {
                // Cells with no marker keep their content as is.
                if (cell.CellType != CellType.String || !s_marker.IsMatch(cell.StringCellValue))
                    continue;
                string text = cell.StringCellValue;
                Match single = s_marker.Match(text);
                object value = GetValue(single, record);
                // A cell that is exactly one marker of a decimal or double value becomes a numeric
                // cell; text with other content around the marker stays a string.
                if (single.Value == text && value != null && (value is decimal || value is double))
                {
                    cell.SetCellValue(Convert.ToDouble(value));
                    continue;
                }
                // Otherwise every marker in the text is replaced by its formatted value, and
                // missing values become empty text.
                cell.SetCellValue(s_marker.Replace(text, m => FormatValue(GetValue(m, record))));
            }
        }

        private object GetValue(Match marker, DataRow record)
        {
            DataTable table;
            if (!m_tables.TryGetValue(marker.Groups[1].Value, out table))
                return null;
            // A marker of a table other than the band record's table, or a fill with no record,
            // reads that table's first record, which suits single-row values such as headers.
            if (record == null || record.Table != table)
                record = table.Rows.Count > 0 ? table.Rows[0] : null;
            string field = marker.Groups[2].Value;
            // DBF column names have at most 10 characters, so [data.very_long_name] looks up
            // very_long_; DataTable column lookup ignores case, which matches the upper-case names
            // ExportDBF writes.
            if (field.Length > 10)
                field = field.Substring(0, 10);
            if (record == null || !table.Columns.Contains(field) || record.IsNull(field))
                return null;
            return record[field];
        }

        private static string FormatValue(object value)
        {
            // Dates print as dd.MM.yyyy; other values use Russian culture, so 1234.5m prints as
            // 1234,5.
            if (value == null)
                return "";
            if (value is DateTime)
                return ((DateTime)value).ToString("dd.MM.yyyy");
            return Convert.ToString(value, CultureInfo.GetCultureInfo("ru-RU"));
        }

        #endregion

        #region Чтение ini и DBF

        /// <summary>
        /// Splits each line at the first '=', so values may contain '='; section headers and lines
        /// starting with '=' are skipped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ReadIni(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path, ExportDBF.DbfEncoding))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// Читает файл dBase III в таблицу (C - строка, N - число, D - дата, L - логическое)
        /// </summary>
        private static DataTable ReadDbf(string path, string name)
        {
            // Reads the dBase III layout ExportDBF writes: the record count at byte 4, the header
            // and record lengths at 8 and 10, then 32-byte field descriptors up to the 0x0D
            // terminator.
            DataTable table = new DataTable(name);
            byte[] data = File.ReadAllBytes(path);
            int count = BitConverter.ToInt32(data, 4);
            int headerLength = BitConverter.ToInt16(data, 8);
            int recordLength = BitConverter.ToInt16(data, 10);
            List<char> types = new List<char>();
            List<int> lengths = new List<int>();
            // Each descriptor holds an 11-byte zero-padded name, the type at offset 11 and the
            // width at offset 16; decimals are not needed because numbers are parsed from text.
            for (int pos = 32; data[pos] != 0x0D; pos += 32)
            {
                string field = Encoding.ASCII.GetString(data, pos, 11).TrimEnd('\0');
                char type = (char)data[pos + 11];
                types.Add(type);
                lengths.Add(data[pos + 16]);
                table.Columns.Add(field, type == 'N' ? typeof(decimal) : type == 'D' ? typeof(DateTime) : type == 'L' ? typeof(bool) : typeof(string));
            }
            for (int i = 0; i < count; i++)
            {
                // The +1 skips the record's one-byte deletion flag.
                int pos = headerLength + i * recordLength + 1;
                DataRow row = table.NewRow();
                for (int f = 0; f < types.Count; f++)
                {
                    string text = ExportDBF.DbfEncoding.GetString(data, pos, lengths[f]).Trim();
                    pos += lengths[f];
                    // Blank fields stay DBNull, which GetValue turns into null.
                    if (text.Length == 0)
                        continue;
                    switch (types[f])
                    {
                        case 'N': row[f] = decimal.Parse(text, CultureInfo.InvariantCulture); break;
                        case 'D': row[f] = DateTime.ParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture); break;
                        // Only T counts as true; any other letter gives false.
                        case 'L': row[f] = text == "T"; break;
                        default: row[f] = text; break;
                    }
                }
                table.Rows.Add(row);
            }
            return table;
        }

        #endregion
    }
}
