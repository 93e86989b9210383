/*
 * Keeps a document's value tables in a DataSet, reads and writes control contents and single
 * fields against the first non-deleted row of a table, and builds a T-SQL save script from those
 * rows. Assigning Values detaches this object's handlers from the old tables, rebuilds Relations
 * from the "alias" table and subscribes to row and column events, which are re-raised as
 * RowChanged and ColumnChanging. SetRelationHandlers sets a flag that stays on, so every later
 * Values assignment also re-wires TableNewRow, giving new rows a negative key and a parent link
 * value. GetSQLSaveScript needs the document schema and writes one sp_executesql insert per row,
 * with every value turned into a literal by ToLiteral.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes {
    /// <summary>
    /// Данные документа: таблицы значений (alias, заголовок, строки) и связи между ними.
    /// Сохраняется в локальный кэш сериализацией XML (только Values)
    /// </summary>
    public class DocumentData {
        #region Поля

        /// <summary>
        /// Table the relation collection is built from; when the DataSet lacks it,
        /// RelationCollection receives null.
        /// </summary>
        private const string ALIAS_TABLE = "alias";

        /// <summary>
        /// Null with the parameterless constructor, and then GetSQLSaveScript returns an empty
        /// string.
        /// </summary>
        private readonly IDocument m_document;
        /// <summary>
        /// When null, Table_NewRow still assigns a negative key but leaves the child link field
        /// unset.
        /// </summary>
        private readonly IBudgetClassification m_budgetClassification;
        private DataSet m_values;
        /// <summary>
        /// Starts as an empty collection so Relations and SelectRows work before any Values
        /// assignment.
        /// </summary>
        private RelationCollection m_relations = new RelationCollection(null);
        /// <summary>
        /// Обработчики связей установлены (переустанавливаются при смене Values)
        /// </summary>
        private bool m_relationHandlers;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Leaves the document and budget classification null; Values can still be assigned
        /// afterwards through its public setter.
        /// </summary>
        public DocumentData() {
        }

        /// <summary>
        /// Данные документа
        /// </summary>
        /// <param name="document">Документ (его схема дает типы колонок скрипта сохранения)</param>
        /// <param name="values">Таблицы значений</param>
        /// <param name="budgetClassification">Дает значения полей связи родительских строк</param>
        public DocumentData(IDocument document, DataSet values, IBudgetClassification budgetClassification) {
            m_document = document;
            m_budgetClassification = budgetClassification;
            // Assigned through the property, not the field, so relations are built and table
            // events are subscribed.
            Values = values;
        }

        #endregion

        #region События

        /// <summary>
        /// Строка одной из таблиц изменена, добавлена или удалена (sender - строка)
        /// </summary>
        public event EventHandler RowChanged;

        /// <summary>
        /// Изменяется значение колонки одной из таблиц
        /// </summary>
        public event DataColumnChangeEventHandler ColumnChanging;

        #endregion

        #region Свойства

        /// <summary>
        /// Таблицы значений документа: 0 - alias, далее таблицы в порядке строк alias
        /// </summary>
        public DataSet Values {
            get { return m_values; }
            set {
                if (m_values != null) {
                    // Unsubscribes the old tables, including TableNewRow, so a replaced DataSet no
                    // longer raises events into this object.
                    foreach (DataTable table in m_values.Tables) DetachTable(table);
                }
                m_values = value;
                m_relations = new RelationCollection(m_values != null && m_values.Tables.Contains(ALIAS_TABLE) ? m_values.Tables[ALIAS_TABLE] : null);
                if (m_values == null) return;
                foreach (DataTable table in m_values.Tables) {
                    table.RowChanged += Table_RowChanged;
                    // Deletions go to the same handler, so subscribers learn about them through
                    // RowChanged as well.
                    table.RowDeleted += Table_RowChanged;
                    table.ColumnChanging += Table_ColumnChanging;
                }
                // Restores the new-row wiring on the new tables if SetRelationHandlers was called
                // before.
                if (m_relationHandlers) SetRelationHandlers();
            }
        }

        /// <summary>
        /// Связи таблиц документа (из таблицы alias)
        /// </summary>
        [XmlIgnore]
        public RelationCollection Relations {
            get { return m_relations; }
        }

        #endregion

        #region Значения

        /// <summary>
        /// Значение поля первой строки таблицы; null - нет таблицы, поля или строки
        /// </summary>
        public object GetValueAsObject(string field, string table) {
            DataRow row = GetFirstRow(table);
            if (row == null || !row.Table.Columns.Contains(field)) return null;
            // Can return DBNull.Value rather than null when the row holds no value.
            return row[field];
        }

        /// <summary>
        /// Записывает значение в поле первой строки таблицы (строка создается, если ее нет)
        /// </summary>
        public void SetValueAsObject(string field, string table, object value) {
            if (m_values == null || !m_values.Tables.Contains(table) || !m_values.Tables[table].Columns.Contains(field)) {
                ClientLogger.Error(string.Format("Не найдено поле {0}.{1} для записи значения", table, field));
                return;
            }
            // A row added here fires TableNewRow, and thus the relation handler if it is wired,
            // before RowChanged.
            DataRow row = GetFirstRow(table) ?? AddRow(m_values.Tables[table]);
            SetField(row, field, value);
        }

        /// <summary>
        /// Содержимое контрола из его таблицы: текст - поле FieldData, значение - поле FieldKey.
        /// condition - фильтр строки (для документа из нескольких строк), пустой - первая строка
        /// </summary>
        public ControlContent GetContent(IControl control, string condition) {
            if (m_values == null || Misc.IsStringEmpty(control.Alias) || !m_values.Tables.Contains(control.Alias)) return null;
            DataTable table = m_values.Tables[control.Alias];
            bool hasData = !Misc.IsStringEmpty(control.FieldData) && table.Columns.Contains(control.FieldData);
            bool hasKey = !Misc.IsStringEmpty(control.FieldKey) && table.Columns.Contains(control.FieldKey);
            // One of the two fields is enough; the missing one is filled from the other below.
            if (!hasData && !hasKey) return null;

            List<DataRow> rows = SelectRows(table, condition);
            if (rows.Count == 0) return null;
            DataRow row = rows[0];

            // With only FieldData "NAME" present, both the text and the value come from NAME; with
            // only FieldKey, both come from the key.
            object data = hasData ? row[control.FieldData] : row[control.FieldKey];
            object value = hasKey ? row[control.FieldKey] : data;
            // DBNull becomes null for the value and an empty string for the text.
            return new ControlContent(ToText(data), value == DBNull.Value ? null : value);
        }

        /// <summary>
        /// Записывает содержимое контрола в первую строку его таблицы: значение - в FieldKey, текст - в FieldData
        /// </summary>
        public void SetContent(ControlContent content, IControl control) {
            if (content == null || m_values == null || Misc.IsStringEmpty(control.Alias) || !m_values.Tables.Contains(control.Alias)) return;
            DataTable table = m_values.Tables[control.Alias];
            bool hasData = !Misc.IsStringEmpty(control.FieldData) && table.Columns.Contains(control.FieldData);
            bool hasKey = !Misc.IsStringEmpty(control.FieldKey) && table.Columns.Contains(control.FieldKey);
            if (!hasData && !hasKey) return;

            // Always the first row, unlike GetContent, which can pick a row by condition.
            DataRow row = GetFirstRow(control.Alias);
            if (row == null) {
                // пустая таблица получает строку только ради непустого значения
                if (Misc.IsStringEmpty(content.Text) && Misc.IsStringEmpty(content.Value)) return;
                row = AddRow(table);
            }
            // Key is written before text, so when FieldKey and FieldData name the same column the
            // text wins; SetField skips unchanged values, so nothing is raised for them.
            if (hasKey) SetField(row, control.FieldKey, content.Value);
            if (hasData) SetField(row, control.FieldData, content.Text);
        }

        #endregion

        #region Связи

        /// <summary>
        /// Новые строки таблиц получают отрицательный ключ и значение поля связи из первой строки родительской таблицы
        /// </summary>
        public void SetRelationHandlers() {
            // The flag is set even without tables, so the wiring is applied when Values is
            // assigned later.
            m_relationHandlers = true;
            if (m_values == null) return;
            foreach (DataTable table in m_values.Tables) {
                // Removing first keeps repeated calls from subscribing the handler twice.
                table.TableNewRow -= Table_NewRow;
                if (m_relations.Contains(table.TableName)) table.TableNewRow += Table_NewRow;
            }
        }

        private void Table_NewRow(object sender, DataTableNewRowEventArgs e) {
            DataTable table = (DataTable)sender;
            Relation relation = m_relations[table.TableName];
            if (relation == null) return;
            try {
                // The key is filled only when the new row has none, so keys set by the caller are
                // kept.
                if (relation.KeyFieldDefined && table.Columns.Contains(relation.KeyField) && Misc.IsStringEmpty(e.Row[relation.KeyField])) {
                    e.Row[relation.KeyField] = GetNextNegativeKey(table, relation.KeyField);
                }
                // таблицы БК и деревья связываются своими обработчиками
                if (relation.IsEmpty || relation.TableType == TableType.BudgetClassification || relation.TableType == 22
                    || relation.ParentTable.Equals(relation.ChildTable, StringComparison.InvariantCultureIgnoreCase)
                    || !m_values.Tables.Contains(relation.ParentTable) || !table.Columns.Contains(relation.ChildField)) return;

                DataTable parent = m_values.Tables[relation.ParentTable];
                // The link value comes from the parent table's first row and is computed by the
                // budget classification, not copied raw.
                if (parent.Rows.Count == 0 || !parent.Columns.Contains(relation.ParentField) || m_budgetClassification == null) return;
                e.Row[relation.ChildField] = m_budgetClassification.GetRelationFieldValue(relation.ParentField, parent.Rows[0]);
            }
            catch (Exception ex) {
                // The error is only logged; the row is still created with whatever fields were
                // already set.
                ClientLogger.Error(string.Format("Ошибка заполнения полей связи новой строки таблицы {0}", table.TableName), ex);
            }
        }

        /// <summary>
        /// Следующий отрицательный ключ: на единицу меньше наименьшего из ключей таблицы и не больше -1
        /// </summary>
        private static long GetNextNegativeKey(DataTable table, string keyField) {
            // Starts at 0, so positive keys never lower it: with keys 5, -2, -7 the result is -8,
            // with no negative keys it is -1; deleted rows and non-numeric keys are ignored.
            long result = 0;
            foreach (DataRow row in table.Rows) {
                long key;
                if (row.RowState != DataRowState.Deleted && Int64.TryParse(row[keyField].ToString(), out key) && key < result) result = key;
            }
            return result - 1;
        }

        #endregion

        #region Скрипт сохранения

        /// <summary>
        /// Скрипт сохранения всех строк документа
        /// </summary>
        public string GetSQLSaveScript() {
            // A null condition selects every non-deleted row of every table.
            return GetSQLSaveScript(null);
        }

        /// <summary>
        /// Скрипт сохранения: создает временные таблицы документа (#alias, #hdr, ...) и заполняет их,
        /// каждое значение передается параметром sp_executesql.
        /// condition - фильтр строк тех таблиц, в которых есть ключевое поле заголовка
        /// </summary>
        public string GetSQLSaveScript(string condition) {
            TableSchemaCollection schemas = m_document == null || m_document.Schema == null ? null : m_document.Schema.TableSchemas;
            if (schemas == null || m_values == null) {
                ClientLogger.Error("Скрипт сохранения не построен: нет схем таблиц документа");
                return string.Empty;
            }

            // The script begins with the schema's creation text for the temporary tables, then
            // appends the inserts.
            StringBuilder script = new StringBuilder(schemas.SqlScriptCreate);
            foreach (DataTable table in m_values.Tables) {
                // Tables without a schema are skipped, and of the rest only columns present in the
                // schema are saved, in DataTable column order.
                if (!schemas.Contains(table.TableName)) continue;
                TableSchema schema = schemas[table.TableName];
                List<DataColumn> columns = new List<DataColumn>();
                foreach (DataColumn column in table.Columns) {
                    if (schema.Contains(column.ColumnName)) columns.Add(column);
                }
                if (columns.Count == 0) continue;

                StringBuilder names = new StringBuilder(), parameters = new StringBuilder(), declarations = new StringBuilder();
                for (int i = 0; i < columns.Count; i++) {
                    string comma = i == 0 ? "" : ", ";
                    names.AppendFormat("{0}[{1}]", comma, columns[i].ColumnName);
                    parameters.AppendFormat("{0}@p{1}", comma, i);
                    // For columns ID and NAME this yields names "[ID], [NAME]", parameters "@p0,
                    // @p1" and declarations such as "@p0 int, @p1 nvarchar(max)".
                    declarations.AppendFormat("{0}@p{1} {2}", comma, i, GetParameterType(schema[columns[i].ColumnName]));
                }
                string insert = string.Format("insert into #{0} ({1}) values ({2})", table.TableName, names, parameters);

                foreach (DataRow row in SelectRows(table, condition)) {
                    // The insert text and declarations are passed as N'...' literals, so quotes
                    // inside them are doubled by ToLiteral.
                    script.AppendFormat("exec sp_executesql {0}, {1}", ToLiteral(insert), ToLiteral(declarations.ToString()));
                    for (int i = 0; i < columns.Count; i++) {
                        script.AppendFormat(", @p{0} = {1}", i, ToLiteral(row[columns[i]]));
                    }
                    // Each row becomes one exec line.
                    script.AppendLine();
                }
            }
            return script.ToString();
        }

        /// <summary>
        /// Тип параметра по типу колонки временной таблицы: строки без длины и длиннее 8000 - max
        /// </summary>
        private static string GetParameterType(string columnType) {
            // "varchar(50)" is kept, "nvarchar" and "varchar(9000)" become "(max)",
            // "nvarchar(max)" fails the parse and stays "(max)"; the type name keeps its original
            // case.
            int open = columnType.IndexOf('(');
            string name = open < 0 ? columnType : columnType.Substring(0, open);
            switch (name.ToLowerInvariant()) {
                case "varchar":
                case "char":
                case "nvarchar":
                case "nchar":
                case "varbinary":
                case "binary":
                    int length;
                    if (open < 0 || !Int32.TryParse(columnType.Substring(open + 1).TrimEnd(')'), out length) || length <= 0 || length > 8000) {
                        return name + "(max)";
                    }
                    return columnType;
                case "text":
                case "ntext":
                    return "NVarChar(max)";
                default:
                    return columnType;
            }
        }

        /// <summary>
        /// Значение как литерал T-SQL
        /// </summary>
        internal static string ToLiteral(object value) {
            // Every value is inlined: "O'Neil" becomes N'O''Neil', true becomes 1, byte arrays
            // become 0x hex.
            if (value == null || value == DBNull.Value) return "NULL";
            if (value is string) return "N'" + ((string)value).Replace("'", "''") + "'";
            if (value is bool) return (bool)value ? "1" : "0";
            // Quoted, invariant, with milliseconds, in the ISO form SQL Server reads regardless of
            // language settings.
            if (value is DateTime) return ((DateTime)value).ToString("\\'yyyy-MM-ddTHH:mm:ss.fff\\'", CultureInfo.InvariantCulture);
            if (value is byte[]) return "0x" + BitConverter.ToString((byte[])value).Replace("-", "");
            // The "R" format keeps enough digits for the double to parse back to the same value.
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            // Integers and decimals are written bare in invariant culture; char is excluded so it
            // falls through to a quoted string.
            if (value is IConvertible && !(value is char)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Types that are not IConvertible, such as Guid, are written as quoted strings of
            // their ToString.
            return ToLiteral(value.ToString());
        }

        #endregion

        #region Вспомогательные

        /// <summary>
        /// Строки таблицы (кроме удаленных); условие применяется к таблицам с ключевым полем заголовка
        /// </summary>
        private List<DataRow> SelectRows(DataTable table, string condition) {
            // The condition applies only when the first relation has a key field and this table
            // contains that column; other tables return all their rows.
            bool filter = !Misc.IsStringEmpty(condition) && m_relations.Count > 0 && m_relations[0].KeyFieldDefined
                          && table.Columns.Contains(m_relations[0].KeyField);
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow row in filter ? table.Select(condition) : table.Select()) {
                if (row.RowState != DataRowState.Deleted) rows.Add(row);
            }
            return rows;
        }

        private DataRow GetFirstRow(string table) {
            if (m_values == null || Misc.IsStringEmpty(table) || !m_values.Tables.Contains(table)) return null;
            // Deleted rows are skipped because reading their fields would throw.
            foreach (DataRow row in m_values.Tables[table].Rows) {
                if (row.RowState != DataRowState.Deleted) return row;
            }
            return null;
        }

        private static DataRow AddRow(DataTable table) {
            // NewRow raises TableNewRow, so the relation handler fills the key and link field
            // before the row is added.
            DataRow row = table.NewRow();
            table.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Записывает значение, приведенное к типу колонки (пустое - DBNull), если оно отличается от текущего
        /// </summary>
        private static void SetField(DataRow row, string field, object value) {
            Type type = row.Table.Columns[field].DataType;
            object converted;
            // Values that Misc.IsStringEmpty treats as empty become DBNull whatever the column
            // type.
            if (Misc.IsStringEmpty(value)) {
                converted = DBNull.Value;
            }
            else if (type == typeof(bool) && value is string) {
                string text = ((string)value).Trim();
                // "1" or "true" in any case gives true; any other text, including "0" and "yes",
                // gives false.
                converted = text == "1" || text.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
            }
            else if (type == typeof(string) || type.IsInstanceOfType(value)) {
                converted = type == typeof(string) ? value.ToString() : value;
            }
            else {
                // Uses the current culture, so "1,5" parses as a decimal only where comma is the
                // decimal separator; a failed conversion throws to the caller.
                converted = Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
            }
            // Writing only on change avoids ColumnChanging and RowChanged events for identical
            // values.
            if (!Equals(row[field], converted)) row[field] = converted;
        }

        /// <summary>
        /// Текст значения для контрола: флаги - "1"/"0", даты без времени - короткой датой
        /// </summary>
        private static string ToText(object value) {
            if (value == null || value == DBNull.Value) return string.Empty;
            // Mirrors SetField's parsing, so a flag shown as "1"/"0" converts back to the same
            // bool.
            if (value is bool) return (bool)value ? "1" : "0";
            // Dates with zero time are shown in the current culture's short date form; others keep
            // their full ToString.
            if (value is DateTime && ((DateTime)value).TimeOfDay == TimeSpan.Zero) return ((DateTime)value).ToShortDateString();
            return value.ToString();
        }

        private void DetachTable(DataTable table) {
            table.RowChanged -= Table_RowChanged;
            table.RowDeleted -= Table_RowChanged;
            table.ColumnChanging -= Table_ColumnChanging;
            // Also removes the new-row handler, which is only attached by SetRelationHandlers.
            table.TableNewRow -= Table_NewRow;
        }

        private void Table_RowChanged(object sender, DataRowChangeEventArgs e) {
            // The sender passed on is the row, not the table.
            if (RowChanged != null) RowChanged(e.Row, EventArgs.Empty);
        }

        private void Table_ColumnChanging(object sender, DataColumnChangeEventArgs e) {
            // Unlike RowChanged, the table is passed on as sender.
            if (ColumnChanging != null) ColumnChanging(sender, e);
        }

        #endregion
    }
}
