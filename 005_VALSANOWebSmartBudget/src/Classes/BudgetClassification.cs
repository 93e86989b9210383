/*
 * Manages the child rows that hold budget classification data for one parent row during an edit
 * dialog. The constructor builds controls for three schema levels and rewrites their dictionary
 * parameters from current form values. It then finds the budget classification relation, snapshots
 * the parent row, makes sure the parent has a link key and filters the child table to that key.
 * While editing, table events keep the row flagged first_rec in step with the parent and give new
 * rows a negative link and the parent key. Save or Cancel detaches those events and either commits
 * both tables or rolls the child back and restores the snapshot.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using VALSANO.Web.SmartBudget.KSBase;
    using VALSANO.Web.SmartBudget.Interfaces;
    using VALSANO.Web.SmartBudget.KSPrimary;

    public class BudgetClassification : IBudgetClassification
    {
        /// <summary>
        /// Column name that is left out of parent-row syncing and filled with generated negative
        /// keys in new child rows.
        /// </summary>
        private const string LINK = "link";

        private readonly BudgetClassificationSchema m_schema;
        private readonly IDocument m_document;
        public DataTable BcTable { get; private set; }
        /// <summary>
        /// Default view of the child table, filtered to the rows of the called parent row.
        /// </summary>
        public DataView FilteredBindableView { get; private set; }
        private readonly Relation m_relation;
        private readonly DataTable m_parentTable;
        /// <summary>
        /// Index of the parent row in m_parentTable; CalledParentRow finds the row by this position
        /// on every access.
        /// </summary>
        private readonly int m_calledRow;
        /// <summary>
        /// Values of the parent row before the dialog, given back on Cancel.
        /// </summary>
        private readonly object[] m_parentValues;
        private DataRow CalledParentRow { get { return m_parentTable.Rows[m_calledRow]; } }
        /// <summary>
        /// Controls for the three field levels of the schema, one list per level, in schema row
        /// order; an entry is null where ControlBuilder made no control.
        /// </summary>
        private readonly List<IControl>[] m_columns = new[] {
            new List<IControl>(),
            new List<IControl>(),
            new List<IControl>()
        };
        public List<IControl>[] Columns { get { return m_columns; } }

        public BudgetClassification() { }

        /// <summary>
        /// calledRow is the index of the parent row being edited. Controls are built before the
        /// relation search, and dictionary parameters are rewritten from form values before any
        /// child row is used.
        /// </summary>
        public BudgetClassification(BudgetClassificationSchema schema, IDocument document, int calledRow)
        {
            if (schema == null)
            {
                throw new ArgumentNullException("schema", "Конструктор BudgetClassification, не инициализирована схема БК.");
            }
            m_schema = schema;
            m_document = document;
            m_calledRow = calledRow;

            for (int i = 0; i < m_columns.Length; i++)
            {
                // Пробегаемся по 1ому, 2ому и 3ему уровню полей схемы.
                // Продолжается ли таблица да 2ого уровня - решаем на этапе рендеринга.
                DataTable dataTable = m_schema.Fields.Tables[i];
                foreach (DataRow fieldRow in dataTable.Rows)
                {
                    IControl result = ControlBuilder.CreateControl(fieldRow);
                    m_columns[i].Add(result);
                }
            }
            // пропарсить автовычисления и добавить параметры к справочникам,
            // если у нас в автовычислениях стоят пути гридов, а для них
            // уже есть доп. параметры
            PreparseDictionaryAddParamters();

            string linkValue = null;

            // If several relations have the budget classification type, the last one wins. The
            // parent snapshot is taken before GetRelationFieldValue may write a generated key into
            // the parent row, so Cancel can undo that key.
            foreach (Relation relation in m_document.Data.Relations)
            {
                if (relation.TableType == TableType.BudgetClassification)
                {
                    BcTable = m_document.Data.Values.Tables[relation.ChildTable];
                    m_parentTable = m_document.Data.Values.Tables[relation.ParentTable];
                    m_relation = relation;
                    m_parentValues = CalledParentRow.ItemArray;
                    linkValue = GetRelationFieldValue(m_relation.ParentField, CalledParentRow);
                }
            }
            if (BcTable == null)
            {
                ClientLogger.Error("Не найдена таблица с TableType == 11");
            }
            
            BcTable.TableNewRow += bcTable_OnTableNewRow;
            BcTable.RowDeleted += bcTable_OnRowDeleted;
            BcTable.RowChanged += bcTable_OnRowChanged;

            FilteredBindableView = BcTable.DefaultView;
            // The link value is put into the filter unquoted; for example, a parent key of -4
            // gives "<ChildField> = -4".
            FilteredBindableView.RowFilter = string.Format("{0} = {1}", m_relation.ChildField, linkValue);
        }

        /// <summary>
        /// Copies each column shared with the parent table from the row flagged first_rec = 1 into
        /// the parent row. LINK is never copied, nor is the child field of the relation found by
        /// the parent table's name.
        /// </summary>
        private void bcTable_OnRowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (e.Row["first_rec"].ToString() == "1")
            {
                //Получение ссылки на таблицу, которая содержит родительское
                //поле для таблицы с БК
                Relation parent = m_document.Data.Relations[CalledParentRow.Table.TableName];
                foreach (DataColumn bkColumn in e.Row.Table.Columns)
                {
                    //Синхронизируем все поля таблиц, но не синхронизируем
                    //LINK и родительское поле в родительской таблице, т.к. 
                    //родительское поле может участвовать в нескольких связях.
                    if (CalledParentRow.Table.Columns.Contains(bkColumn.ColumnName) &&
                        !bkColumn.ColumnName.Equals(LINK, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (parent.IsEmpty || !parent.ChildField.Equals(bkColumn.ColumnName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            CalledParentRow[bkColumn.ColumnName] = e.Row[bkColumn];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When rows remain, the first row in the filtered view becomes the first_rec row. When
        /// none remain, the parent's shared columns are cleared to DBNull, except LINK and the
        /// relation's parent field, which keeps the link.
        /// </summary>
        private void bcTable_OnRowDeleted(object sender, DataRowChangeEventArgs e)
        {
            if (FilteredBindableView.Count > 0)
            {
                FilteredBindableView[0].Row["first_rec"] = 1;
            }
            else
            {
                foreach (DataColumn bkColumn in BcTable.Columns)
                {
                    if (m_parentTable.Columns.Contains(bkColumn.ColumnName) &&
                        !bkColumn.ColumnName.Equals(LINK, StringComparison.InvariantCultureIgnoreCase) &&
                        !bkColumn.ColumnName.Equals(m_relation.ParentField, StringComparison.InvariantCultureIgnoreCase))
                    {
                        CalledParentRow[bkColumn.ColumnName] = DBNull.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Runs for NewRow before the row is added. The first row of an empty group is flagged
        /// first_rec, LINK gets the next negative key, and the child field gets the parent's key,
        /// which places the row inside the view filter.
        /// </summary>
        private void bcTable_OnTableNewRow(object sender, DataTableNewRowEventArgs e)
        {
            if (FilteredBindableView.Count == 0)
            {
                e.Row["first_rec"] = 1;
            }
            if (e.Row.Table.Columns.Contains(LINK))
            {
                e.Row[LINK] = GetNextNegativeLinkValue(LINK, BcTable);
            }
            e.Row[m_relation.ChildField] = GetRelationFieldValue(m_relation.ParentField, CalledParentRow);
        }

        // Для обеспечения уникальности поля ADDR_EDGE_KEY, которое по связи сопоставляется полю LINK родительской таблицы, которае в свою очередь является Primary key.
        public string GetRelationFieldValue(string fieldName, DataRow calledRow)
        {
            // An empty key is generated and stored in the parent row, so later calls and new child
            // rows get the same value.
            if (Misc.IsStringEmpty(calledRow[fieldName]))
            {
                string result = GetNextNegativeLinkValue(fieldName, calledRow.Table);
                calledRow[fieldName] = result;
                return result;
            }
            else
            {
                return calledRow[fieldName].ToString();
            }
        }

        /// <summary>
        /// Returns one less than the smallest non-positive value of the field among non-deleted
        /// rows: values 5, -1 and -3 give "-4", while only positive values or no rows give "-1".
        /// Null and DBNull cells are skipped, and a non-numeric value makes Convert.ToInt32 throw.
        /// </summary>
        internal static string GetNextNegativeLinkValue(string fieldName, DataTable dataTable)
        {
            int result = 0;
            foreach (DataRow r in dataTable.Rows)
            {
                if (r.RowState != DataRowState.Deleted &&
                    !DBNull.Value.Equals(r[fieldName]) &&
                    r[fieldName] != null)
                {
                    int currentValue = Convert.ToInt32(r[fieldName]);
                    if (result > currentValue)
                    {
                        result = currentValue;
                    }
                }
            }
            result--;
            return result.ToString();
        }

        /// <summary>
        /// Handles each column whose DictionaryAddParameter reads "name = alias.field". It finds
        /// the form control bound to that alias and field in the schema, reads its value and
        /// rewrites the parameter. For example, "CODE = T.F" with value 42 becomes "CODE  = 42",
        /// because the part before '=' keeps its trailing space. A parameter without both '=' and
        /// '.', or with no matching schema control, is left as is.
        /// </summary>
        private void PreparseDictionaryAddParamters()
        {
            foreach (List<IControl> listControl in m_columns)
            {
                // The foreach casts every entry to WGridColumn, so another control type in the
                // lists throws here; null entries of unknown types are skipped.
                foreach (WGridColumn control in listControl)
                {
                    if (control == null)
                    {
                        continue;
                    }
                    // проверим, а может быть мы уже подключали автовычисления?

                    if (!Misc.IsStringEmpty(control.DictionaryAddParameter) &&
                        control.DictionaryAddParameter.Contains("=") &&
                        control.DictionaryAddParameter.Contains("."))
                    {
                        string[] aliasAndField = control.DictionaryAddParameter.Split('=');
                        // Получим псевдоним таблицы
                        string fieldAlias = aliasAndField[1].Split('.')[0].Trim();
                        // Получим поле
                        string fieldKey = aliasAndField[1].Split('.')[1].Trim();

                        //Получим имя контрола, с уазанным полем и знаем псевдонимом.
                        string controlName = GetControlNameFromSchema(fieldAlias, fieldKey);

                        if (!Misc.IsStringEmpty(controlName))
                        {
                            //контрол лежит в схеме обязательно с постфиксом _h, переделаем
                            controlName += "_h";

                            //получим его значение средствами документа
                            string controlValue = m_document.Controls.GetControlValueByObjCode(controlName);
                            control.DictionaryAddParameter = string.Format("{0} = {1}",
                                aliasAndField[0],
                                controlValue);
                            ClientLogger.Debug(string.Format("Для контрола {0} подготовлен DictionaryAddParameter = {1}", control.ObjCode, control.DictionaryAddParameter));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up obj_code of the first edit field with the given FIELD_ALIAS and FIELD_KEY. A
        /// filter the DataView rejects is logged; both that case and no match return null.
        /// </summary>
        private string GetControlNameFromSchema(string fieldAlias, string fieldKey)
        {
            DataView schemaView = new DataView(m_document.Schema.EditFields);
            string filter = string.Format("FIELD_ALIAS = '{0}' AND FIELD_KEY = '{1}'", fieldAlias, fieldKey);
            try
            {
                schemaView.RowFilter = filter;
                if (schemaView.Count > 0)
                {
                    return schemaView[0]["obj_code"].ToString();
                }
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Format(CultureInfo.InvariantCulture, "Ошибка при получении имени контрола из схемы по field_alias и field_key [{0}]", filter), e);
            }
            return null;
        }

        /// <summary>
        /// Handlers are removed first because AcceptChanges raises RowChanged for each committed
        /// row, which would otherwise rerun the parent sync.
        /// </summary>
        public void Save()
        {
            BcTable.RowChanged -= bcTable_OnRowChanged;
            BcTable.RowDeleted -= bcTable_OnRowDeleted;
            BcTable.TableNewRow -= bcTable_OnTableNewRow;
            BcTable.AcceptChanges();
            m_parentTable.AcceptChanges();
        }

        /// <summary>
        /// Handlers are removed first because RejectChanges raises RowChanged for rolled-back rows,
        /// which would otherwise copy values into the parent mid-restore.
        /// </summary>
        public void Cancel()
        {
            BcTable.RowChanged -= bcTable_OnRowChanged;
            BcTable.RowDeleted -= bcTable_OnRowDeleted;
            BcTable.TableNewRow -= bcTable_OnTableNewRow;
            // The child table is rolled back, and the parent row gets back the values that the
            // sync handlers and the generated key changed.
            BcTable.RejectChanges();
            for (int i = 0; i < m_parentValues.Length; i++)
            {
                // Only differing values are written back, by column position, so the parent
                // table's columns must match those present when the snapshot was taken.
                if (!Equals(CalledParentRow[i], m_parentValues[i]))
                {
                    CalledParentRow[i] = m_parentValues[i];
                }
            }
        }
    }
}
