/*
 * Turns a flat dictionary table into a tree for an UltraGrid and keeps that tree in step with
 * edits. PrepareHierarchicalDataset copies rows into tables Level0, Level1 and so on, each level
 * linked to the one above by a relation from LINK to LINK_SELF. The other methods depend on the
 * "Level" prefix followed by a number to find a row's depth and its child relation. They use this
 * to reject deletes of records that have children, to add or update a document's row at the right
 * level, and to remove rows. The check helpers set a check field on grid rows and recurse through
 * child bands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSPrimary;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Classes
{
    public class HierarchicalDictionary
    {
        /// <summary>
        /// Метод формирует вложенный dataset из таблицы lineTable
        /// таблица lineTable должна иметь поле LINK_SELF - ссылка на запись в colseCode=LINK
        /// При отсутствии LINK_SELF ссылки этого поля имеет значение null
        /// </summary>
        /// <param name="lineTable">таблица, содержащая вложенные ссылки</param>
        public static DataSet PrepareHierarchicalDataset(DataTable lineTable)
        {
            DataSet ds = new DataSet();
            // Массив для выбора строк
            DataRow[] selectedRows = lineTable.Select("LINK_SELF IS NULL");
            // The counter also names each table, so Level0 holds the roots, Level1 their children,
            // and so on.
            int level = 0;
            Collection<DataRow> childRows = new Collection<DataRow>();
            // The loop ends when a level has no children; rows not reachable from a root
            // (LINK_SELF null) are never copied.
            while (selectedRows.Length > 0)
            {
                // Заполним таблицу выборкой
                DataTable selectTable = lineTable.Clone();
                selectTable.TableName = string.Format("Level{0}", level);
                foreach (DataRow selectedRow in selectedRows)
                {
                    DataRow newRow = selectTable.NewRow();
                    foreach (DataColumn column in lineTable.Columns)
                    {
                        // Values are copied column by column because rows of lineTable cannot be
                        // added directly to another table.
                        newRow[column.ColumnName] = selectedRow[column.ColumnName];
                    }
                    selectTable.Rows.Add(newRow);
                }
                // LINK is the key within each level, so a duplicate LINK inside one level throws
                // here.
                selectTable.PrimaryKey = new DataColumn[] { selectTable.Columns["LINK"] };

                // Добавляем выборку в сноску
                ds.Tables.Add(selectTable);

                // Связываем таблицы
                if (level > 0)
                {
                    int previousLevel = level - 1;

                    string tableName = string.Format("Level{0}", level);
                    string previousTableName = string.Format("Level{0}", previousLevel);

                    // The relation is named after the child table, and the false argument creates
                    // no constraints. PrepareDelete later finds children through this name.
                    DataRelation dsRelation = new DataRelation(tableName, ds.Tables[previousTableName].Columns["LINK"], ds.Tables[tableName].Columns["LINK_SELF"], false);
                    ds.Relations.Add(dsRelation);
                }

                // Переформируем массив для выборки 
                childRows.Clear();

                for (int i = 0; i < selectedRows.Length; i++)
                {
                    string criteria = "";
                    // The LINK value is inserted unquoted, e.g. LINK 5 gives the filter
                    // LINK_SELF=5.
                    criteria += string.Format("LINK_SELF={0}", selectedRows[i]["LINK"]);
                    foreach (DataRow row in lineTable.Select(criteria))
                    {
                        childRows.Add(row);
                    }
                }
                // Children, gathered in parent order, become the rows of the next level.
                selectedRows = new DataRow[childRows.Count];
                childRows.CopyTo(selectedRows, 0);
                level++;
            }
            return ds;
        }

        /// <summary>
        /// Возвращает true, если справочник имеет иерархическую структру
        /// </summary>
        /// <param name="documentSchema">схема документа</param>
        /// <returns></returns>
        public static bool IsTreeView(IDocumentSchema documentSchema)
        {
            // A dictionary is a tree when its records (the header table) carry LINK_SELF, the link
            // to the parent record on which PrepareHierarchicalDataset joins the levels.
            DataSet values = documentSchema.ValuesSchema;
            // Example: a DICTIONARY whose schema has only one table is not a tree.
            return documentSchema.ObjectClass == "DICTIONARY" && values != null && values.Tables.Count > 1 &&
                   values.Tables[1].Columns.Contains("LINK_SELF");
        }

        /// <summary>
        /// чекает все строки и их подчиненных
        /// </summary>
        public static void SelectAllChild(RowsCollection rows, string checkedField, bool checkState)
        {
            // A null collection is only logged; nothing is changed.
            if (rows == null)
            {
                ClientLogger.Debug("Невозможно задать значение checkState для всех рядов коллекции rows == null");
                return;
            }

            foreach (UltraGridRow row in rows)
            {
                // Every row gets the same state, and recursion into each child band carries it
                // down the whole subtree.
                row.Cells[checkedField].Value = checkState;
                if (row.HasChild())
                {
                    for (var i = 0; i < row.ChildBands.Count; i++)
                        SelectAllChild(row.ChildBands[i].Rows, checkedField, checkState);
                }
            }
        }

        /// <summary>
        /// Метод для отметки выделенных в численных справочниках записей
        /// </summary>
        /// <param name="rows">коллекция строк грида</param>
        /// <param name="closeCode">Ключ - линки справочника</param>
        /// <param name="checkedField">Поле, в котором необходимо установить галочку отметки строки</param>
        /// <param name="selectLinks">глобальные индексы отмеченных строк</param>
        public static void SelectChecks(RowsCollection rows, string closeCode, string checkedField, string[] selectLinks)
        {
            if (rows == null)
            {
                ClientLogger.Debug("Невозможно выделить все ряды значения которых в selectLinks. rows == null");
                return;
            }

            string link;
            foreach (UltraGridRow row in rows)
            {
                // The cell value is compared after Trim, while the entries of selectLinks are used
                // as given.
                link = row.Cells[closeCode].Value.ToString();
                // BinarySearch needs selectLinks sorted with the default string comparer;
                // otherwise matches can be missed. Rows not found are unchecked.
                row.Cells[checkedField].Value = (System.Array.BinarySearch(selectLinks, link.Trim()) >= 0);
                if (row.HasChild())
                {
                    for (var i = 0; i < row.ChildBands.Count; i++)
                        SelectChecks(row.ChildBands[i].Rows, closeCode, checkedField, selectLinks);
                }
            }
        }
        /// <summary>
        /// Метод для удаления записи по ее линку
        /// </summary>
        /// <param name="documentlist">Спсиок документов</param>
        /// <param name="closeCode">Ключ - линки справочника</param>
        /// <param name="link">Линк  удаляемого справочника</param>
        public static void DeleteRowByLink(DocumentList documentlist, string closeCode, string link)
        {
            DataSet dataset = documentlist.Grid.DataSource as DataSet;
            if (dataset == null)
            {
                ClientLogger.Debug("Невозможно удалить запись по линку. dataset == null");
                return;
            }
            DataRow selectedRow = null;
            // The break leaves only the inner loop, so when several tables hold the link, the
            // first match in the last such table wins.
            foreach(DataTable table in dataset.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState != DataRowState.Deleted && row[closeCode].ToString() == link)
                    {
                        selectedRow = row;
                        break;
                    }
                }
            }
            if (selectedRow != null)
            {
                // Delete marks the row as Deleted, or removes it at once if it was added and never
                // accepted.
                selectedRow.Delete();
                // Select() leaves out the row marked Deleted, so the band is hidden once its last
                // record is gone.
                if (selectedRow.Table.Select().Length == 0)
                {
                    documentlist.Grid.DisplayLayout.Bands[selectedRow.Table.TableName].Hidden = true;
                }
                // Each top-level grid row is passed to SetNoExpandRow after the delete.
                foreach (UltraGridRow row in documentlist.Grid.Rows)
                {
                    GridUtilities.SetNoExpandRow(row);
                }
            }
        }
        /// <summary>
        /// Метод для подготовки к удалению записи
        /// </summary>
        /// <param name="documentlist"></param>
        /// <param name="closeCode"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public static bool PrepareDelete(DocumentList documentlist, string closeCode, string link)
        {
            // The result is true only when the link is found and the record has no children; a
            // missing dataset or link gives false.
            bool result = false;
             DataSet dataset = documentlist.Grid.DataSource as DataSet;
            if (dataset == null)
            {
                ClientLogger.Debug("Неудалось проверить возможность удаления записи по линку. dataset == null");
                return false;
            }
            DataRow selectedRow = null;
            foreach (DataTable table in dataset.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState != DataRowState.Deleted && row[closeCode].ToString() == link)
                    {
                        selectedRow = row;
                        break;
                    }
                }
            }
            if (selectedRow != null)
            {
                // Takes the digits after "Level" and adds one, e.g. Level2 looks for children
                // through relation Level3; the deepest level has no such relation and gets no rows.
                if (selectedRow.GetChildRows(string.Format("Level{0}",(Convert.ToInt32(selectedRow.Table.TableName.Substring(5, selectedRow.Table.TableName.Length - 5)) + 1))).Length>0)
                {
                    // The user is told why the delete is refused before false is returned.
                    MessageBox.Show(string.Format("Нельзя удалить запись {0}\r\n Есть подчиненные записи",link), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                
                result = true;
            }
            return result;
        }


        /// <summary>
        /// Метод добавляет документ в грид
        /// </summary>
        /// <param name="documentlist"></param>
        /// <param name="document"></param>
        public static void AddDocument(DocumentList documentlist, Document document)
        {
            DataRow newRow = null;
            DataTable table;

            DataRow parrentRow = null;

            UltraGrid grid = documentlist.Grid;
            DataSet dataset = documentlist.Grid.DataSource as DataSet;

            // First pass: an existing row with the same close code as the document header means
            // this is an update, not an insert.
            foreach (DataTable dataTable in dataset.Tables)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    if (row.RowState != DataRowState.Deleted && row[document.Schema.CloseCode].ToString() == document.GetValueFromHdrTable(document.Schema.CloseCode).ToString())
                    {
                        newRow = row;
                        break;
                    }
                }
            }
            if (newRow != null)
            {
                foreach (DataColumn column in newRow.Table.Columns)
                {
                    // The "checked" column is skipped so the row keeps its check mark through the
                    // update.
                    if (column.ColumnName!="checked")
                    {
                    newRow[column] = document.GetValueFromHdrTable(column.ColumnName); 
                    }
                }
                // AcceptChanges commits every pending change in that table, not just this row, so
                // rows marked Deleted there are dropped for good.
                newRow.Table.AcceptChanges();
                return;
            }

            // The row active now is stored and expanded at the end; it need not be the parent row
            // found below.
            UltraGridRow parentRow = grid.ActiveRow;

	        foreach (DataTable dataTable in dataset.Tables)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    // The parent is the row whose close code equals the document's link_self
                    // value.
                    if (row.RowState != DataRowState.Deleted && row[document.Schema.CloseCode].ToString() == document.GetValueFromHdrTable("link_self").ToString())
                    {
                        parrentRow = row;
                        break;
                    }
                }
            }
            

            // With no parent row, the record goes to the root level.
            if (parrentRow == null)
            {
                table = dataset.Tables["Level0"];
            }
            else if (dataset.Tables.Contains(string.Format("Level{0}",(Convert.ToInt32( parrentRow.Table.TableName.Substring(5, parrentRow.Table.TableName.Length - 5))+1))))
            {
                // Example: a parent in Level1 puts the record into Level2 when that table already
                // exists.
                table = dataset.Tables[string.Format("Level{0}", (Convert.ToInt32(parrentRow.Table.TableName.Substring(5, parrentRow.Table.TableName.Length - 5)) + 1))];
            }
            else
            {
                // If the next level does not exist yet, it is created from Level0's structure and
                // related to the parent's table. Grid settings and filtering are then applied
                // again.
                table = dataset.Tables["Level0"].Clone();
                table.TableName = string.Format("Level{0}", (Convert.ToInt32(parrentRow.Table.TableName.Substring(5, parrentRow.Table.TableName.Length - 5)) + 1));
                dataset.Tables.Add(table);
                DataRelation dsRelation = new DataRelation(table.TableName, dataset.Tables[parrentRow.Table.TableName].Columns["LINK"], dataset.Tables[table.TableName].Columns["LINK_SELF"], false);
                dataset.Relations.Add(dsRelation);
                GridUtilities.SetColumnSettings(documentlist, documentlist.Grid);
                documentlist.Grid.DisplayLayout.Override.RowSelectorHeaderStyle = Infragistics.Win.UltraWinGrid.RowSelectorHeaderStyle.ColumnChooserButtonFixedSize;
                // Фильтрация
                documentlist.Grid.DisplayLayout.Override.AllowRowFiltering = Infragistics.Win.DefaultableBoolean.True;
                documentlist.Grid.DisplayLayout.Bands[0].Override.AllowRowFiltering = Infragistics.Win.DefaultableBoolean.False;
                documentlist.Grid.DisplayLayout.Bands[0].Override.FilterUIType = Infragistics.Win.UltraWinGrid.FilterUIType.FilterRow;
                documentlist.Grid.DisplayLayout.Bands[0].Override.FilterEvaluationTrigger = Infragistics.Win.UltraWinGrid.FilterEvaluationTrigger.OnCellValueChange;
                documentlist.Grid.DisplayLayout.Bands[0].Override.FilterOperatorDefaultValue = Infragistics.Win.UltraWinGrid.FilterOperatorDefaultValue.Contains;
                grid.DisplayLayout.Bands[0].Override.FilterClearButtonLocation = Infragistics.Win.UltraWinGrid.FilterClearButtonLocation.RowAndCell;

 
            }

            // Every column is filled from the document header, and "checked" is forced to 0 so a
            // new record starts unchecked.
            newRow = table.NewRow();
            foreach (DataColumn column in table.Columns)
            {
                newRow[column] = document.GetValueFromHdrTable(column.ColumnName);
                if (column.ColumnName == "checked")
                {
                    newRow[column] = 0;
                }
            }
            table.Rows.Add(newRow);
            // The row that was active at the start is expanded.
            GridUtilities.ExpandRow(parentRow);
        }




    }
}
