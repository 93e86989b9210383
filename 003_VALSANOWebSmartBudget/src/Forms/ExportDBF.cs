/*
 * Writes a report's DataSets to dBase III files, one file per table, and describes them in
 * v_report.ini, which ExcelWrapper reads. Callers run export first, which records the written
 * table names. They then run generateIni, which lists those names; called the other way round,
 * TABLES is empty. Field types come from each column's .NET type, and widths come from the values
 * actually in the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Выгрузка данных отчета в файлы dBase III (по файлу на таблицу) и файл описания
    /// v_report.ini, по которым генератор отчета заполняет шаблон Excel
    /// </summary>
    public class ExportDBF
    {
        #region Поля

        /// <summary>
        /// Кодировка файлов DBF и ini (windows-1251)
        /// </summary>
        public static readonly Encoding DbfEncoding = Encoding.GetEncoding(1251);

        /// <summary>
        /// Папка шаблонов отчетов
        /// </summary>
        public static string pathTempl;

        private readonly string m_reportName;
        private readonly string m_templName;
        private readonly string m_dbfFolder;
        private readonly DataSet m_data;
        private readonly DataSet m_settings;
        private readonly string m_prefix;
        /// <summary>
        /// Prefixed names written by the latest export call, listed on the TABLES line; cleared at
        /// the start of each export.
        /// </summary>
        private readonly List<string> m_tables = new List<string>();

        #endregion

        /// <param name="reportName">название отчета ("" - из настройки repName)</param>
        /// <param name="templName">имя шаблона ("" - переданное в generateIni)</param>
        /// <param name="dbfFolder">папка выгрузки ("" - pathDbf)</param>
        /// <param name="data">таблицы данных data, data1, ...</param>
        /// <param name="settings">прочие таблицы отчета (c_nastr)</param>
        /// <param name="prefix">приставка имен файлов DBF</param>
        public ExportDBF(string reportName, string templName, string dbfFolder, DataSet data, DataSet settings, string prefix)
        {
            m_reportName = reportName;
            m_templName = templName;
            // An empty folder falls back to pathDbf, whose getter also creates it.
            m_dbfFolder = Misc.IsStringEmpty(dbfFolder) ? pathDbf : dbfFolder;
            m_data = data;
            m_settings = settings;
            m_prefix = prefix ?? "";
        }

        /// <summary>
        /// Папка выгрузки DBF и v_report.ini (в папке отчетов пользователя)
        /// </summary>
        public static string pathDbf
        {
            get
            {
                // Every read makes sure the folder exists; CreateDirectory does nothing for an
                // existing folder.
                string path = Path.Combine(Mapper.RepPath(), "DBF");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        #region Выгрузка

        /// <summary>
        /// Записывает каждую таблицу данных и настроек в файл имя_таблицы.dbf
        /// </summary>
        public void export()
        {
            m_tables.Clear();
            // Data tables are written before settings tables, and both DataSets must be non-null.
            foreach (DataSet ds in new DataSet[] { m_data, m_settings })
            {
                foreach (DataTable table in ds.Tables)
                {
                    // The file name keeps the table name's case, while ExcelWrapper looks tables
                    // up without regard to case.
                    string file = Path.Combine(m_dbfFolder, m_prefix + table.TableName + ".dbf");
                    ClientLogger.Debug(string.Format("Выгрузка таблицы {0} в {1}", table.TableName, file));
                    WriteTable(table, file);
                    m_tables.Add(m_prefix + table.TableName);
                }
            }
        }

        /// <summary>
        /// Записывает v_report.ini: шаблон, папку DBF и выгруженные таблицы
        /// </summary>
        public void generateIni(string templName, string pathTempl, string pathDbf)
        {
            // An explicit report name wins. Otherwise the value of the last c_nastr row whose
            // nastr is repName is used; with neither, NAME is left as given.
            string name = m_reportName;
            if (Misc.IsStringEmpty(name) && m_settings.Tables["c_nastr"] != null)
            {
                foreach (DataRow row in m_settings.Tables["c_nastr"].Rows)
                    if (row["nastr"].ToString().Trim() == "repName")
                        name = row["value"].ToString();
            }
            StringBuilder ini = new StringBuilder();
            ini.AppendLine("[REPORT]");
            ini.AppendLine("NAME=" + name);
            // The constructor's template name overrides the argument, and the folder is the
            // pathTempl parameter, which hides the static field of the same name.
            ini.AppendLine("TEMPLATE=" + Path.Combine(pathTempl, Misc.IsStringEmpty(m_templName) ? templName : m_templName));
            ini.AppendLine("DBF=" + pathDbf);
            ini.AppendLine("TABLES=" + string.Join(",", m_tables.ToArray()));
            // ExcelWrapper reads the DBF files from the folder on the DBF line, so the exported
            // tables are found only when that folder is the one export wrote to.
            File.WriteAllText(Path.Combine(pathDbf, "v_report.ini"), ini.ToString(), DbfEncoding);
        }

        #endregion

        #region Запись DBF

        /// <summary>
        /// Поле DBF: имя (до 10 знаков), тип (C, N, D, L), длина, знаков после запятой
        /// </summary>
        private class DbfField
        {
            public string Name;
            public char Type;
            public int Length;
            public int Decimals;
        }

        /// <summary>
        /// Writes header, field descriptors, terminator, records and end marker in one pass; a
        /// record is 1 flag byte plus all field widths, so a D field and a 20-wide N field give 29.
        /// </summary>
        private static void WriteTable(DataTable table, string file)
        {
            List<DbfField> fields = new List<DbfField>();
            foreach (DataColumn column in table.Columns)
                fields.Add(GetField(table, column));

            int recordLength = 1;
            foreach (DbfField field in fields)
                recordLength += field.Length;

            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                DateTime now = DateTime.Now;
                writer.Write((byte)0x03);
                // The header stores the last-update year as an offset from 1900 in one byte.
                writer.Write((byte)(now.Year - 1900));
                writer.Write((byte)now.Month);
                writer.Write((byte)now.Day);
                writer.Write(table.Rows.Count);
                // The header length is 32 bytes, plus 32 per field, plus the 0x0D terminator; 3
                // fields give 129.
                writer.Write((short)(32 + 32 * fields.Count + 1));
                writer.Write((short)recordLength);
                byte[] reserved = new byte[20];
                reserved[17] = 0xC9; // драйвер языка: windows-1251
                writer.Write(reserved);
                foreach (DbfField field in fields)
                {
                    byte[] name = new byte[11];
                    // The name is written as ASCII into an 11-byte zeroed buffer, so non-ASCII
                    // letters become '?'.
                    Encoding.ASCII.GetBytes(field.Name, 0, field.Name.Length, name, 0);
                    writer.Write(name);
                    writer.Write((byte)field.Type);
                    writer.Write(new byte[4]);
                    writer.Write((byte)field.Length);
                    writer.Write((byte)field.Decimals);
                    writer.Write(new byte[14]);
                }
                writer.Write((byte)0x0D);
                foreach (DataRow row in table.Rows)
                {
                    // A space in the flag byte marks the record as not deleted.
                    writer.Write((byte)' ');
                    for (int i = 0; i < fields.Count; i++)
                        writer.Write(FormatValue(fields[i], row[i]));
                }
                // 0x1A closes the dBase file.
                writer.Write((byte)0x1A);
            }
        }

        private static DbfField GetField(DataTable table, DataColumn column)
        {
            DbfField field = new DbfField();
            // Truncating to 10 letters and upper-casing can give two columns the same DBF name
            // when their first 10 letters match.
            field.Name = column.ColumnName.Length > 10 ? column.ColumnName.Substring(0, 10) : column.ColumnName;
            field.Name = field.Name.ToUpperInvariant();
            Type type = column.DataType;
            if (type == typeof(DateTime))
            {
                field.Type = 'D';
                field.Length = 8;
            }
            else if (type == typeof(bool))
            {
                field.Type = 'L';
                field.Length = 1;
            }
            else if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
            {
                field.Type = 'N';
                field.Length = 20;
            }
            else if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
            {
                field.Type = 'N';
                field.Length = 20;
                field.Decimals = 2;
                // Decimals start at 2 and grow to the longest fraction in the data, capped at 8:
                // 1.2345 gives 4 and nulls count as 0; the width stays 20.
                foreach (DataRow row in table.Rows)
                {
                    string text = Convert.ToDecimal(row.IsNull(column) ? 0 : row[column]).ToString(CultureInfo.InvariantCulture);
                    int point = text.IndexOf('.');
                    if (point >= 0)
                        field.Decimals = Math.Max(field.Decimals, Math.Min(8, text.Length - point - 1));
                }
            }
            else
            {
                field.Type = 'C';
                // The width is the longest value in windows-1251 bytes, at least 1 and at most
                // 254.
                field.Length = 1;
                foreach (DataRow row in table.Rows)
                    field.Length = Math.Max(field.Length, Math.Min(254, DbfEncoding.GetByteCount(row[column].ToString())));
            }
            return field;
        }

        private static byte[] FormatValue(DbfField field, object value)
        {
            string text;
            // Null values become all spaces, which ReadDbf reads back as DBNull.
            if (value == null || value == DBNull.Value)
                text = "";
            else if (field.Type == 'D')
                text = ((DateTime)value).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            else if (field.Type == 'L')
                text = (bool)value ? "T" : "F";
            else if (field.Type == 'N')
                text = Convert.ToDecimal(value).ToString("F" + field.Decimals, CultureInfo.InvariantCulture).PadLeft(field.Length);
            else
                text = value.ToString();

            // Text is space-padded to the field width, and anything past the width is cut off; a
            // right-aligned number that is too long loses its last digits.
            byte[] bytes = new byte[field.Length];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)' ';
            byte[] encoded = DbfEncoding.GetBytes(text);
            Array.Copy(encoded, bytes, Math.Min(encoded.Length, bytes.Length));
            return bytes;
        }

        #endregion
    }
}
