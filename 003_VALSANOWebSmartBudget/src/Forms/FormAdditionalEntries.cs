/*
 * Lets the user edit the rows of one table inside a document's data. The table and its visible
 * columns come from a schema that is loaded from the server when the form opens. Load fetches the
 * schema and picks the table by the alias of the first column field. It then copies the table as a
 * snapshot and hands the visible row and column fields to the base grid. Add appends a row linked
 * to the document. Closing without OK rolls the table back from the snapshot. Edits go straight
 * into the document's live table, so the snapshot is the only way back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Дополнительные проводки документа: строки таблицы документа, описанной схемой
    /// DOCUMENTS_EXTRA_ATTR_EDIT (поля строк и колонок); значения полей со справочником выбираются из него
    /// </summary>
    public class FormAdditionalEntries : FormFieldsGrid
    {
        #region Поля

        /// <summary>
        /// Owner of the edited table; its data is changed in place while the form is open.
        /// </summary>
        private readonly Document m_document;
        /// <summary>
        /// Filled by the manager during Load. RowsFields and ColumnsFields hold one row per field,
        /// with FIELD_ALIAS and visible columns.
        /// </summary>
        private readonly AddtitionalEntriesShema m_schema = new AddtitionalEntriesShema();
        private DataTable m_table;
        /// <summary>
        /// Copy of the table taken before any edit. It stays null when Load closes early, which
        /// tells FormClosed there is nothing to restore.
        /// </summary>
        private DataTable m_snapshot;

        #endregion

        /// <param name="document">документ, проводки которого редактируются</param>
        public FormAdditionalEntries(Document document)
            : base("Дополнительные проводки", 240)
        {
            m_document = document;
            m_add.Click += m_add_Click;
            Load += FormAdditionalEntries_Load;
            FormClosed += FormAdditionalEntries_FormClosed;
        }

        #region Обработчики

        private void FormAdditionalEntries_Load(object sender, EventArgs e)
        {
            ObjectManager manager = ObjectManager.PrepareManager(m_schema);
            if (manager != null)
            {
                m_schema.ManagerParams.ProgressMessage = "Получение схемы дополнительных проводок";
                manager.GetManagedWithProgress();
            }
            if (m_schema.ColumnsFields == null || m_schema.ColumnsFields.Rows.Count == 0)
            {
                MessageBox.Show("Не удалось получить схему дополнительных проводок", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // The alias of the first column field doubles as the table name in the document's
            // value set.
            string alias = m_schema.ColumnsFields.Rows[0]["FIELD_ALIAS"].ToString();
            m_table = m_document.Data.Values.Tables[alias];
            if (m_table == null)
            {
                ClientLogger.Error(string.Format("В документе {0} нет таблицы {1}", m_document.Schema.ObjectProperties.Code, alias));
                MessageBox.Show("Документ не содержит дополнительных проводок", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            m_snapshot = m_table.Copy();

            // колонками - поля строк, затем поля колонок
            if (m_schema.RowsFields != null)
                m_fields.AddRange(Visible(m_schema.RowsFields));
            m_fields.AddRange(Visible(m_schema.ColumnsFields));

            ShowFields(m_table);
        }

        private void FormAdditionalEntries_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Any close other than OK restores the table, including Cancel and the window's close
            // box. Clear followed by ImportRow copies the snapshot rows back into the same table
            // object.
            if (DialogResult == DialogResult.OK || m_snapshot == null)
                return;
            m_table.Clear();
            foreach (DataRow row in m_snapshot.Rows)
                m_table.ImportRow(row);
        }

        private void m_add_Click(object sender, EventArgs e)
        {
            DataRow row = m_table.NewRow();
            // If the document has a relation keyed by this table's name, the new row's child field
            // gets the document link. The field is set only when the relation is not empty and the
            // table has that column; otherwise the row is added unlinked.
            if (m_document.Data.Relations.Contains(m_table.TableName))
            {
                Relation relation = m_document.Data.Relations[m_table.TableName];
                if (!relation.IsEmpty && m_table.Columns.Contains(relation.ChildField))
                    row[relation.ChildField] = m_document.Link;
            }
            m_table.Rows.Add(row);
        }

        #endregion

        #region Закрытые методы

        /// <summary>
        /// Yields the field rows whose visible value is not the text "0". A DBNull visible value
        /// reads as an empty string, so it counts as visible.
        /// </summary>
        private static IEnumerable<DataRow> Visible(DataTable fields)
        {
            foreach (DataRow field in fields.Rows)
            {
                if (field["visible"].ToString() != "0")
                    yield return field;
            }
        }

        #endregion
    }
}
