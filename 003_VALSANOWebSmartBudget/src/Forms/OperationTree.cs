/*
 * Reads an operation number from a document grid or data table, and loads the related operation
 * tree through a stored procedure. It also lets the user pick an operation from a dictionary and
 * writes it, or DBNull when resetting, into document rows. The string args hold a grid or table
 * index and a column name, which PrepareArgs normalises to "2" and "OPER" when invalid. The same
 * index selects both the grid through doc.SelectGrid and the table in doc.Data.Values.Tables. The
 * four public change and reset methods share one private ChangeOperation and differ only in where
 * values come from and how many rows are written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using KSCommon.Services;

using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Settings;


namespace VALSANO.Web.SmartBudget.Forms
{
    class OperationTree
    {
        /// <summary>
        /// Operation number given to the constructor; quoted into the SELECT_OPER_RELATION call and
        /// used in log messages.
        /// </summary>
        readonly string m_operationNum = "";

        #region Получение дерева операций

        public OperationTree(string opNum)
        {
            m_operationNum = opNum;
        }

        /// <summary>
        /// Always returns two items. Any failure, such as null args, a non-integer first item or
        /// fewer than two items, lands in the catch, which overwrites both slots. For example,
        /// {"3","OPNUM"} stays as is, while {"x","OPNUM"} or {"3"} becomes {"2","OPER"}; extra
        /// items are ignored.
        /// </summary>
        private static string[] PrepareArgs(string[] args)
        {
            string[] res = new string[2];
            try
            {
                if (args == null)
                    throw new Exception("Значение аргументов == null");

                int.Parse(args[0]); // проверка конвертирования из string в int
                res[0] = args[0];
                res[1] = args[1];
            }
            catch
            {
                //если что-то не так - используем значения по-умолчанию
                res[0] = "2";
                res[1] = "OPER";
            }
            return res;
        }

        /// <summary>
        /// Returns null only when the index text is not an integer; an index past the table count
        /// throws from the DataTableCollection indexer, which callers catch.
        /// </summary>
        private static DataTable SelectAlias(IDocument doc, string[] args)
        {
            int tableIndex;
            if (!int.TryParse(args[0], out tableIndex))
                return null;
            return doc.Data.Values.Tables[tableIndex];
        }

        /// <summary>
        /// When the index yields a WGrid, reads the column through doc.Controls.GetValueFromGrid
        /// with the grid's ObjCode. Otherwise it reads the column from the first row of the table
        /// at the same index, or returns an empty string if no table is found. Exceptions, such as
        /// an empty table, are logged and give null, which ShowSelectForm treats as a reason to
        /// stop.
        /// </summary>
        public static string GetOperationNum(Document doc, string[] args)
        {
            try
            {
                string[] res = PrepareArgs(args);

                string opnum = "";
                WGrid grid = doc.SelectGrid(int.Parse(res[0])) as WGrid;
                if (grid == null)
                {
                    DataTable table = SelectAlias(doc, res);
                    if (table != null)
                        opnum = table.Rows[0][res[1]].ToString();
                }
                else
                    opnum = doc.Controls.GetValueFromGrid(grid.ObjCode, res[1]);
                return opnum;
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка параметров вызова модуля", exc);
            }
            return null;
        }

        private static ServerResult GetRelationDirect()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        private ServerResult GetRelationByWebService()
        {
            ClientLogger.Debug("Получение дерева операций через Web сервис");

            try
            {
                SettingsManagerParams settParams = DocumentSettingsCommon.CreateSettingsManagerParams();
                // A null number becomes an empty string and each single quote is doubled before
                // quoting, so A'1 is sent as 'A''1'.
                string procedureCall = string.Format("exec SELECT_OPER_RELATION '{0}', 0", (m_operationNum ?? "").Replace("'", "''"));
                ServerResult result = CommonUtils.GetDataSet(settParams.connectionString, procedureCall);

                if (!result.Success)
                    return result;

                // The generic result is cast to ServerQueryResult to reach Data, and the DataSet
                // is wrapped in a fresh result with GetResultObject(dataSet, true).
                DataSet dataSet = ((ServerQueryResult)result).Data as DataSet;

                return ServiceWrapper.GetResultObject(dataSet, true);
            }
            catch (Exception exc)
            {
                ClientLogger.Error(string.Format("Ошибка получения дерева операций для operNum={0} через Web-сервис", m_operationNum), exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }

        /// <summary>
        /// Runs the direct and web-service variants through SettingsManager.LoadSettingsObject,
        /// logging a failed result before returning it.
        /// </summary>
        public ServerResult GetRelation()
        {
            try
            {
                FunctionCallLayer layer = new FunctionCallLayer(GetRelationDirect, GetRelationByWebService);
                ServerResult res = SettingsManager.LoadSettingsObject(layer);
                if (!res.Success)
                    ClientLogger.Error("Ошибка на сервисе при получении дерева операций." + res.LogMessage);
                return res;
            }
            catch (Exception exc)
            {
                ClientLogger.Error(string.Format("Ошибка получения дерева операций для operNum={0}", m_operationNum), exc);
                return ServiceWrapper.GetResultObject(null, exc);
            }
        }

        #endregion Получение дерева операций


        #region Выбор и установка операции

        /// <summary>
        /// Returns null when the operation number cannot be read or the dictionary fails to load.
        /// Otherwise it shows the DICTIONARY_OPER_PROV dictionary with its marker disabled and
        /// returns its Values. When Values is null, it returns a four-item array with an empty
        /// first item, which ChangeOperation treats as no choice.
        /// </summary>
        public static string[] ShowSelectForm(Document doc, string[] args)
        {
            //опрделяем номер операции
            string opNum = GetOperationNum(doc, args);
            const int colCount = 4;
            string[] values = new string[colCount];

            if (opNum == null)
                return null;

            // SetOperationValues reads the values in this same order, as opData[0] to opData[3].
            string[] fields = new string[colCount] { "OPER", "OPER_SNAME", "CDEBIT", "CCREDIT" };

            Dictionary dictOperation = new Dictionary("DICTIONARY_OPER_PROV");
            dictOperation.FieldList = fields;

            if (!dictOperation.GetDictionaryWithProgress()) //не удалось получить дерево операции опций
                return null;

            dictOperation.MarkerEnabled = false;
            dictOperation.Show();

            if (dictOperation.Values != null)
                values = dictOperation.Values;
            else
                values[0] = string.Empty;

            return values;
        }


        /// <summary>
        /// Writes opData[0] into the column named by selectParams[1] unconditionally, and the name,
        /// debit and credit values only into columns that the row's own table has.
        /// </summary>
        private static void SetOperationValues(DataRow row, string[] selectParams, object[] opData)
        {
            row[selectParams[1]] = opData[0];

            if (row.Table.Columns.Contains("OPER_SNAME"))
                row["OPER_SNAME"] = opData[1];

            if (row.Table.Columns.Contains("CDEBIT"))
                row["CDEBIT"] = opData[2];

            if (row.Table.Columns.Contains("CCREDIT"))
                row["CCREDIT"] = opData[3];
        }

        /// <summary>
        /// resetMode supplies four DBNull values instead of showing the form, and changeActive
        /// limits the write to one row instead of every table row. Returns false on a failure or a
        /// missing table or column, and true when nothing was chosen or the rows were written.
        /// </summary>
        private static bool ChangeOperation(Document doc, string[] args, bool resetMode, bool changeActive)
        {
            try
            {
                //показываем форму выбора операций
                object[] opData;
                if (resetMode)
                    opData = new object[] { System.DBNull.Value, System.DBNull.Value, System.DBNull.Value, System.DBNull.Value };
                else
                    opData = ShowSelectForm(doc, args);

                if (opData == null)
                    return false;
                // An empty first value means the form closed without a choice, which counts as
                // success with no rows changed.
                if (opData[0] as string == "")
                    return true;

                string[] selectParams = PrepareArgs(args);
                DataTable table = SelectAlias(doc, selectParams);
                if (table == null)
                {
                    ClientLogger.Error("Ошибка изменения(сброса) операции.Не найден алиас");
                    return false;
                }

                if (table.Columns.IndexOf(selectParams[1]) < 0)
                {
                    ClientLogger.Error(string.Format("Ошибка изменения(сброса) операции.Не найдена колонка {0} в алиасе", selectParams[1] ));
                    return false;
                }

                // для OpersForGrid - обновляем таблицы
                WGrid wgrid = doc.SelectGrid(int.Parse(selectParams[0])) as WGrid;
                // меняем операцию
                if (changeActive)
                {
                    // The first table row is the fallback, replaced by the data row behind the
                    // grid's active row when that row is bound through a DataRowView. On an empty
                    // table this line throws, and the catch returns false.
                    DataRow row = table.Rows[0];
                    if (wgrid != null && wgrid.ThisGrid != null && wgrid.ThisGrid.ActiveRow != null)
                    {
                        DataRowView rowView = wgrid.ThisGrid.ActiveRow.ListObject as DataRowView;
                        if (rowView != null)
                            row = rowView.Row;
                    }
                    SetOperationValues(row, selectParams, opData);
                }
                else
                {
                    foreach (DataRow row in table.Rows)
                        SetOperationValues(row, selectParams, opData);
                }

                // Runs only after the rows were written: the grid's active cell is cleared and
                // UpdateData is called on it.
                if (wgrid != null)
                {
                    wgrid.ThisGrid.ActiveCell = null;
                    wgrid.ThisGrid.UpdateData();
                }
                return true;
            }
            catch (Exception exc)
            {
                ClientLogger.Error("Ошибка изменения(сброса) операции", exc);
            }
            return false;
        }

        /// <summary>
        /// Picks an operation in the form and writes it to the active row.
        /// </summary>
        public static bool ChangeOperation(Document doc, string[] args)
        {
            return ChangeOperation(doc, args, false, true);
        }

        /// <summary>
        /// Picks an operation in the form and writes it to every row of the table.
        /// </summary>
        public static bool ChangeOperationAll(Document doc, string[] args)
        {
            return ChangeOperation(doc, args, false, false);
        }

        /// <summary>
        /// Writes DBNull into the operation columns of the active row, without showing the form.
        /// </summary>
        public static bool ResetOperation(Document doc, string[] args)
        {
            return ChangeOperation(doc, args, true, true);
        }

        /// <summary>
        /// Writes DBNull into the operation columns of every row of the table, without showing the
        /// form.
        /// </summary>
        public static bool ResetOperationAll(Document doc, string[] args)
        {
            return ChangeOperation(doc, args, true, false);
        }

        #endregion Выбор и установка операции
    }
}
