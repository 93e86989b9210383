/*
 * Edits the budget classification records linked to one document row in the grid from
 * FormFieldsGrid. Load fetches the classification schema behind a wait window, builds
 * BudgetClassification over the document and row, adds as columns the schema fields of the levels
 * selected by the mask, and binds the filtered view. On close, pending grid edits are committed,
 * then saved after OK or cancelled otherwise. If the schema or the classification cannot be
 * prepared, the form reports it and closes itself, and closing then skips saving.
 */
using System;
using System.Data;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Бюджетная классификация (БК) строки документа: записи таблицы БК, связанные со строкой;
    /// первая запись переносится в строку документа. Уровни полей схемы БК показываются по маске
    /// (1 - первый, 2 - второй, 4 - третий)
    /// </summary>
    public class FormBC : FormFieldsGrid
    {
        #region Поля

        private readonly Document m_document;
        private readonly int m_activeRowIndex;
        private readonly int m_mask;
        private readonly bool m_canInsert;
        private readonly bool m_hasGrid;
        /// <summary>
        /// ObjectManager fills this schema in place; Fields holds one table of field rows per
        /// level, tables 0 to 2.
        /// </summary>
        private readonly BudgetClassificationSchema m_schema = new BudgetClassificationSchema();
        /// <summary>
        /// Stays null until Load succeeds; FormClosed uses that to skip saving and cancelling.
        /// </summary>
        private BudgetClassification m_bc;

        #endregion

        /// <param name="document">документ</param>
        /// <param name="activeRowIndex">строка таблицы документа, к которой относится БК</param>
        /// <param name="mask">видимые уровни полей БК (1..7)</param>
        /// <param name="canInsert">можно ли добавлять и удалять записи БК</param>
        /// <param name="hasGrid">есть ли у документа строки (иначе БК относится к заголовку)</param>
        public FormBC(Document document, int activeRowIndex, int mask, bool canInsert, bool hasGrid)
            : base("Бюджетная классификация", 200)
        {
            m_document = document;
            m_activeRowIndex = activeRowIndex;
            m_mask = mask;
            m_canInsert = canInsert;
            m_hasGrid = hasGrid;
            m_add.Click += m_add_Click;
            Load += FormBC_Load;
            FormClosed += FormBC_FormClosed;
        }

        #region Обработчики

        private void FormBC_Load(object sender, EventArgs e)
        {
            // A null manager means there are no loading parameters or the client is offline
            // without a cache, and the schema check below then fails.
            ObjectManager manager = ObjectManager.PrepareManager(m_schema);
            if (manager != null)
            {
                m_schema.ManagerParams.ProgressMessage = "Получение схемы БК";
                manager.GetManagedWithProgress();
            }
            // Three tables are needed because the level loop below reads tables 0, 1 and 2.
            if (m_schema.Fields == null || m_schema.Fields.Tables.Count < 3)
            {
                MessageBox.Show("Не удалось получить схему БК", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            try
            {
                // Any failure here is reported to the user as the document having no
                // classification table.
                m_bc = new BudgetClassification(m_schema, m_document, m_activeRowIndex);
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка подготовки БК документа {0} (строка {1}, строки документа: {2})", m_document.Link, m_activeRowIndex, m_hasGrid), ex);
                MessageBox.Show("Документ не содержит таблицы БК", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            for (int level = 0; level < 3; level++)
            {
                // Bit n selects table n: mask 5 (1 + 4) shows levels one and three and skips table
                // 1; columns follow level order, then field order within a table.
                if ((m_mask & (1 << level)) == 0)
                    continue;
                foreach (DataRow field in m_schema.Fields.Tables[level].Rows)
                    m_fields.Add(field);
            }
            ShowFields(m_bc.FilteredBindableView);
            // Both buttons follow canInsert, so a form that may not insert can neither add nor
            // delete records.
            m_add.Enabled = m_delete.Enabled = m_canInsert;
            if (m_canInsert && m_bc.FilteredBindableView.Count == 0)
                m_bc.FilteredBindableView.AddNew().EndEdit();
        }

        private void FormBC_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (m_bc == null)
                return;
            // Pushes any cell still being edited into the data so the last change is part of Save
            // or Cancel.
            m_grid.UpdateData();
            // Any result other than OK, including the window's close box, cancels the changes.
            if (DialogResult == DialogResult.OK)
                m_bc.Save();
            else
                m_bc.Cancel();
        }

        private void m_add_Click(object sender, EventArgs e)
        {
            m_bc.FilteredBindableView.AddNew().EndEdit();
        }

        #endregion
    }
}
