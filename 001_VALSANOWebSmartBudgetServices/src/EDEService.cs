/*
 * Turns documents into an exchange file and reads exchange files back into the database. Every
 * public method returns a ServerQueryResult instead of throwing. For export, GetFile runs
 * GET_EOD_DATA for the chosen links and takes only its first table. It renders that table with
 * WriteText or WriteDbf, both of which format every cell through FieldText, then packs the file
 * with Utils.SerializeAndCompress. For import, GetEDEFormat supplies the file's field order, and
 * EDEGetDocumentList and EDESaveDocuments each run a client script before their procedure.
 * GetReplaceSetting reads one exchange setting. Every failure is logged and reported with a short
 * message plus the exception text.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Сервис файлов обмена: выгрузка документов в файл ЭОД (текст или DBF), загрузка документов из файла ЕДЭ
    /// </summary>
    public sealed class EDEService
    {
        /// <summary>
        /// Only static members are used; the private constructor stops the class from being
        /// instantiated.
        /// </summary>
        private EDEService() { }

        /// <summary>
        /// Формат файла: текст
        /// </summary>
        internal const int FormatTxt = 1;

        /// <summary>
        /// Формат файла: DBF
        /// </summary>
        internal const int FormatDbf = 2;

        /// <summary>
        /// Разделитель полей текстового файла
        /// </summary>
        private const char Separator = '|';

        #region Выгрузка

        /// <summary>
        /// Файл ЭОД с документами stringLinks
        /// </summary>
        /// <param name="docCode">код документа</param>
        /// <param name="stringLinks">линки документов через запятую</param>
        /// <param name="format">1 - текст, 2 - DBF</param>
        /// <returns>в Data - упакованная строка (текст) или упакованный массив байт (DBF)</returns>
        public static ServerQueryResult GetFile(string connectionString, string docCode, string stringLinks, int format)
        {
            try
            {
                // The format is checked before any database work, so an unknown value such as 3
                // returns a failure without running the export procedure.
                if (format != FormatTxt && format != FormatDbf)
                {
                    return new ServerQueryResult(null, false, "Неизвестный формат файла выгрузки", string.Format("Формат {0}", format));
                }
                // Links arrive as one comma-separated string. Null is treated as empty, and
                // splitting an empty string still yields one empty element, so
                // ServiceQuery.LinkList always receives at least one item.
                DataSet data = ServiceQuery.Execute(connectionString, "exec GET_EOD_DATA @cDocCode = @cDocCode, @cLinks = @cLinks", null,
                                                    ServiceQuery.Param("@cDocCode", docCode),
                                                    ServiceQuery.Param("@cLinks", ServiceQuery.LinkList((stringLinks ?? "").Split(','))));
                // Only the first table of the result is exported. A procedure that returns no
                // tables is reported as a failure with nothing to export, not turned into an empty
                // file.
                if (data.Tables.Count == 0)
                {
                    return new ServerQueryResult(null, false, "Нет данных для выгрузки", "Запрос не вернул ни одной таблицы");
                }
                // The cast to object gives both branches one type, so Data is a compressed string
                // for text and a compressed byte array for DBF. The client must unpack it as the
                // matching type.
                object file = format == FormatTxt ? (object)WriteText(data.Tables[0]) : WriteDbf(data.Tables[0]);
                return new ServerQueryResult(Utils.SerializeAndCompress(file), true);
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, is logged with the document code and
                // returned as an unsuccessful result instead of being thrown.
                Logger.Error(string.Format("Ошибка выгрузки документов [{0}] в файл ЭОД", docCode), ex);
                return new ServerQueryResult(null, false, "Ошибка выгрузки документов в файл", ex.Message);
            }
        }

        /// <summary>
        /// Значение поля в файле: даты - dd.MM.yyyy, числа - с точкой
        /// </summary>
        private static string FieldText(object value)
        {
            // Null and DBNull both become an empty field, so missing values look the same in text
            // and in DBF output.
            if (value == null || value == DBNull.Value)
                return "";
            // Dates are handled before the general conversion so they always come out as
            // day.month.four-digit year, whatever the server culture.
            if (value is DateTime)
                return ((DateTime)value).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Invariant culture keeps the decimal point a dot, e.g. 1234.5 becomes "1234.5" rather
            // than a comma form.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // The separator and line breaks become spaces so a value can never split a text
            // record. For example "a|b" is written as "a b", and each document stays on one line
            // with the same field count.
            return text.Replace(Separator, ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Текстовый файл: строка на документ, поля через "|"
        /// </summary>
        private static string WriteText(DataTable table)
        {
            StringBuilder text = new StringBuilder();
            foreach (DataRow row in table.Rows)
            {
                // Each row becomes all columns in table order joined by '|' and ended with CRLF;
                // an empty table gives an empty string.
                string[] fields = new string[table.Columns.Count];
                for (int i = 0; i < fields.Length; i++)
                    fields[i] = FieldText(row[i]);
                text.Append(string.Join(Separator.ToString(), fields)).Append("\r\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Файл dBase III: символьные поля шириной по самому длинному значению, кодировка 866
        /// </summary>
        private static byte[] WriteDbf(DataTable table)
        {
            // Code page 866 is single-byte, so a value's character count equals its byte count and
            // the padding below yields exactly the declared width in bytes.
            Encoding encoding = Encoding.GetEncoding(866);
            int columns = table.Columns.Count;
            int[] widths = new int[columns];
            // Each column's width is its longest rendered value, capped at 254 to fit the single
            // width byte written for the field, and kept at least 1 so an all-empty column still
            // has a width. For example, values "ab", "" and "abcde" give width 5.
            for (int i = 0; i < columns; i++)
            {
                widths[i] = 1;
                foreach (DataRow row in table.Rows)
                    widths[i] = Math.Max(widths[i], Math.Min(254, FieldText(row[i]).Length));
            }
            // Record length is one leading flag byte plus all column widths, e.g. widths 5 and 10
            // give 16.
            int recordLength = 1;
            foreach (int width in widths)
                recordLength += width;

            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);
                DateTime today = DateTime.Today;
                // The 32-byte file header follows the dBase III layout: a version byte, then the
                // update date as year offset from 1900, month and day. It continues with the
                // record count as a 4-byte int, the header length, the record length and 20
                // reserved zero bytes.
                writer.Write((byte)0x03);
                writer.Write((byte)(today.Year - 1900));
                writer.Write((byte)today.Month);
                writer.Write((byte)today.Day);
                writer.Write(table.Rows.Count);
                // Header length counts the 32-byte file header, one 32-byte descriptor per column
                // and the terminator byte, so three columns give 129.
                writer.Write((short)(32 + 32 * columns + 1));
                writer.Write((short)recordLength);
                writer.Write(new byte[20]);
                // Each field descriptor is 32 bytes: an 11-byte zero-padded name, type 'C' for
                // character data, 4 reserved bytes, the width, zero decimals and 14 reserved
                // bytes.
                for (int i = 0; i < columns; i++)
                {
                    byte[] name = new byte[11];
                    // Names are upper-cased and cut to 10 ASCII characters, so the 11th byte
                    // always stays zero as the name terminator.
                    string columnName = table.Columns[i].ColumnName.ToUpperInvariant();
                    Encoding.ASCII.GetBytes(columnName, 0, Math.Min(10, columnName.Length), name, 0);
                    writer.Write(name);
                    writer.Write((byte)'C');
                    writer.Write(new byte[4]);
                    writer.Write((byte)widths[i]);
                    writer.Write((byte)0);
                    writer.Write(new byte[14]);
                }
                // The header terminator must come right after the last descriptor to agree with
                // the header length written above.
                writer.Write((byte)0x0D);
                foreach (DataRow row in table.Rows)
                {
                    // Each record starts with a space, the dBase mark for a record that is not
                    // deleted, which is the extra byte counted in the record length.
                    writer.Write((byte)' ');
                    for (int i = 0; i < columns; i++)
                    {
                        string text = FieldText(row[i]);
                        // Longer values (only possible past the 254 cap) are cut and shorter ones
                        // padded with spaces on the right. This keeps every record exactly the
                        // record length.
                        writer.Write(encoding.GetBytes((text.Length > widths[i] ? text.Substring(0, widths[i]) : text).PadRight(widths[i])));
                    }
                }
                // This is the end-of-file marker. Flush runs before ToArray so everything written
                // is in the stream when its bytes are taken.
                writer.Write((byte)0x1A);
                writer.Flush();
                return stream.ToArray();
            }
        }

        #endregion

        #region Загрузка

        /// <summary>
        /// Формат файла обмена: поля в порядке файла (FIELD_DATA, TITLE)
        /// </summary>
        /// <returns>в Data - упакованный DataSet с таблицей format</returns>
        public static ServerQueryResult GetEDEFormat(string connectionString)
        {
            try
            {
                // Asks GET_OBJECT_FIELDS for the visible fields of EDE_FORMAT and names the single
                // result table "format".
                DataSet format = ServiceQuery.Execute(connectionString, "exec GET_OBJECT_FIELDS @cObj = @cObj, @nVisible = @nVisible",
                                                      new string[] { "format" },
                                                      ServiceQuery.Param("@cObj", "EDE_FORMAT"),
                                                      ServiceQuery.Param("@nVisible", 1));
                return new ServerQueryResult(Utils.SerializeAndCompress(format), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения формата файла обмена", ex);
                return new ServerQueryResult(null, false, "Ошибка получения формата файла обмена", ex.Message);
            }
        }

        /// <summary>
        /// Список документов файла: сценарий клиента заполняет #EDE_DOCS, база сверяет их с имеющимися
        /// </summary>
        /// <param name="script">сценарий клиента с данными файла</param>
        /// <param name="objectCode">код документа</param>
        /// <returns>в Data - упакованный DataSet с таблицей documents (поля файла, STATE, MESSAGE)</returns>
        public static ServerQueryResult EDEGetDocumentList(string connectionString, string script, string objectCode)
        {
            try
            {
                // The client's script text is executed before EDE_GET_DOCUMENT_LIST, which then
                // works from what the script loaded; the result table is named documents.
                DataSet documents = ServiceQuery.ExecuteAfterScript(connectionString, script,
                                                                    "exec EDE_GET_DOCUMENT_LIST @cObjCode = @cObjCode",
                                                                    new string[] { "documents" },
                                                                    ServiceQuery.Param("@cObjCode", objectCode));
                return new ServerQueryResult(Utils.SerializeAndCompress(documents), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка разбора файла обмена для [{0}]", objectCode), ex);
                return new ServerQueryResult(null, false, "Ошибка чтения документов файла обмена", ex.Message);
            }
        }

        /// <summary>
        /// Сохраняет документы файла: сценарий клиента заполняет #EDE_DOCS, база создает документы
        /// </summary>
        /// <returns>в Data - упакованный DataSet: result (число сохраненных, меньше 0 - ошибка), htmlcode (протокол)</returns>
        public static ServerQueryResult EDESaveDocuments(string connectionString, string script, string objectCode)
        {
            try
            {
                DataSet result = ServiceQuery.ExecuteAfterScript(connectionString, script,
                                                                 "exec EDE_SAVE_DOCUMENTS @cObjCode = @cObjCode",
                                                                 new string[] { "result" },
                                                                 ServiceQuery.Param("@cObjCode", objectCode));
                // A missing table or an empty row set counts as failure. A saved count below zero
                // is still passed back as success here, so the caller must check the value in the
                // result table.
                if (result.Tables.Count == 0 || result.Tables[0].Rows.Count == 0)
                {
                    return new ServerQueryResult(null, false, "Документы не сохранены", "Процедура сохранения не вернула результат");
                }
                return new ServerQueryResult(Utils.SerializeAndCompress(result), true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка сохранения документов файла обмена для [{0}]", objectCode), ex);
                return new ServerQueryResult(null, false, "Ошибка сохранения документов из файла обмена", ex.Message);
            }
        }

        /// <summary>
        /// Настройка обмена (замена имеющихся документов и т.п.)
        /// </summary>
        /// <returns>в Data - значение настройки (строка) или null</returns>
        public static ServerQueryResult GetReplaceSetting(string connectionString, string nastrCode)
        {
            try
            {
                // get_val_1 takes positional arguments: the object EDE, the setting code, and NULL
                // for the third.
                DataSet setting = ServiceQuery.Execute(connectionString, "exec get_val_1 @cObj, @cVal, NULL", null,
                                                       ServiceQuery.Param("@cObj", "EDE"),
                                                       ServiceQuery.Param("@cVal", nastrCode));
                string value = null;
                // An unset setting is not an error: no table, no row or a NULL value all give
                // success with null Data.
                if (setting.Tables.Count > 0 && setting.Tables[0].Rows.Count > 0 && !setting.Tables[0].Rows[0].IsNull("value"))
                {
                    value = setting.Tables[0].Rows[0]["value"].ToString();
                }
                return new ServerQueryResult(value, true);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка получения настройки обмена [{0}]", nastrCode), ex);
                return new ServerQueryResult(null, false, "Ошибка получения настройки обмена", ex.Message);
            }
        }

        #endregion
    }
}
