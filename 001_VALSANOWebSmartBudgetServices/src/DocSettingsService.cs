/*
 * Administers per-document settings through stored procedures called via ServiceQuery. Every
 * public method wraps its work in Run, which turns any exception into a failed ServerQueryResult
 * carrying the operation's message. Client parameter arrays are checked with CheckParams before
 * they are indexed. The operation automaton is stored as a tree in one table: rows have LINK,
 * PARENT_LINK and ITEM_TYPE values O, F and C. GetNodes fetches that whole tree, and recursive
 * walks over it generate a SQL CASE expression, export branches to XML and rebuild them on import.
 * Note formats are read and written through FMT_PRIM_GET and FMT_PRIM_SET, with each setter
 * touching its own subset of fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
    /// <summary>
    /// Администрирование настроек документов: пользователи, свойства и их значения,
    /// автоматы операций (операции, функции, условия), форматы примечаний.
    /// Массивы parametres клиента: {код документа, код свойства, идентификатор пользователя ("NULL" - для всех)}
    /// </summary>
    public sealed class DocSettingsService
    {
        /// <summary>
        /// The private constructor leaves the static methods as the only entry point.
        /// </summary>
        private DocSettingsService() { }

        #region Выполнение

        /// <summary>
        /// Выполняет действие, ошибки пишет в лог и возвращает пользователю
        /// </summary>
        private static ServerQueryResult Run(string errorMessage, Func<ServerQueryResult> action)
        {
            try
            {
                // The action's own result is returned unchanged. That includes failures it builds
                // itself, such as OperDelete's "not found", which are therefore not logged.
                return action();
            }
            catch (Exception ex)
            {
                // The same text serves as the log message and the user-facing message, and the
                // exception text goes into the detail.
                Logger.Error(errorMessage, ex);
                return new ServerQueryResult(null, false, errorMessage, ex.Message);
            }
        }

        /// <summary>
        /// Результат с упакованными данными
        /// </summary>
        private static ServerQueryResult Packed(object data)
        {
            // The success flag is always set here; a failure during serialization surfaces as an
            // exception that the surrounding Run catches.
            return new ServerQueryResult(Utils.SerializeAndCompress(data), true);
        }

        /// <summary>
        /// Проверка числа элементов массива параметров клиента
        /// </summary>
        private static void CheckParams(string[] parametres, int count)
        {
            // Only a minimum length is enforced and extra elements are ignored. A null array fails
            // like a short one, and the thrown exception becomes a failed result through Run.
            if (parametres == null || parametres.Length < count)
                throw new ArgumentException(string.Format("Ожидалось не менее {0} параметров", count));
        }

        #endregion

        #region Пользователи и свойства

        /// <summary>
        /// Список пользователей {имя, идентификатор}; getSelects - вместе с группами выборок
        /// </summary>
        public static ServerQueryResult GetUserList(string connectionString, bool getSelects)
        {
            // The anonymous delegate converts to Func<ServerQueryResult> because every path in it
            // returns a result.
            return Run("Ошибка получения списка пользователей", delegate
            {
                // getSelects is sent as 1 or 0, and only the first returned table is read.
                DataTable users = ServiceQuery.Execute(connectionString, "exec GET_USER_LIST @nSelects = @nSelects", null,
                                                       ServiceQuery.Param("@nSelects", getSelects ? 1 : 0)).Tables[0];
                // Each row becomes a {NAME, ID} pair in a jagged array, so an empty table gives an
                // empty array.
                string[][] list = new string[users.Rows.Count][];
                for (int i = 0; i < list.Length; i++)
                    list[i] = new string[] { users.Rows[i]["NAME"].ToString(), users.Rows[i]["ID"].ToString() };
                return Packed(list);
            });
        }

        /// <summary>
        /// Дерево настроек документа (UID, PARENT_UID, CODE, NAME, TYPE, DICT_CODE)
        /// </summary>
        public static ServerQueryResult GetDocumentSettings(string connectionString, string docCode)
        {
            return Run("Ошибка получения настроек документа", () =>
                Packed(ServiceQuery.Execute(connectionString, "exec DOC_SETTINGS_GET @cDocCode = @cDocCode", new string[] { "settings" },
                                            ServiceQuery.Param("@cDocCode", docCode))));
        }

        /// <summary>
        /// Значения свойств документа для пользователя uid; allUid - все пользователи (сколько из них имеют свои значения)
        /// </summary>
        public static ServerQueryResult GetSubPropArr(string connectionString, string docCode, string uid, string[] allUid)
        {
            // The user list is packed into one parameter by ServiceQuery.LinkList, and propCode is
            // null, so values of all properties are requested.
            return Run("Ошибка получения значений настроек", () =>
                Packed(GetValues(connectionString, docCode, null, uid, ServiceQuery.LinkList(allUid))));
        }

        /// <summary>
        /// Значения свойств из DOC_SETTINGS_GET_VALUES
        /// </summary>
        private static DataSet GetValues(string connectionString, string docCode, string propCode, string uid, string users)
        {
            // Shared by GetSubPropArr, which asks for all properties with a user list, and
            // GetPropertyValue, which asks for one property of one user with no list.
            return ServiceQuery.Execute(connectionString,
                "exec DOC_SETTINGS_GET_VALUES @cDocCode = @cDocCode, @cPropCode = @cPropCode, @nUser = @nUser, @cUsers = @cUsers",
                new string[] { "values" },
                ServiceQuery.Param("@cDocCode", docCode),
                ServiceQuery.Param("@cPropCode", ServiceQuery.Value(propCode)),
                ServiceQuery.Param("@nUser", ServiceQuery.IntValue(uid)),
                ServiceQuery.Param("@cUsers", ServiceQuery.Value(users)));
        }

        /// <summary>
        /// Сохраняет значение свойства (своего пользователя или общее)
        /// </summary>
        private static void SetValue(string connectionString, string[] parametres, string value, string display, string dictCode)
        {
            // The stored value and its display text are separate. A simple property passes the
            // same string for both, while a list property passes the comma-joined codes as the
            // value and the client's text as the display.
            CheckParams(parametres, 3);
            ServiceQuery.Execute(connectionString,
                "exec DOC_SETTINGS_SET_VALUE @cDocCode = @cDocCode, @cPropCode = @cPropCode, @nUser = @nUser, " +
                "@cValue = @cValue, @cDisplay = @cDisplay, @cDictCode = @cDictCode", null,
                ServiceQuery.Param("@cDocCode", parametres[0]),
                ServiceQuery.Param("@cPropCode", parametres[1]),
                ServiceQuery.Param("@nUser", ServiceQuery.IntValue(parametres[2])),
                ServiceQuery.Param("@cValue", value),
                ServiceQuery.Param("@cDisplay", display),
                ServiceQuery.Param("@cDictCode", dictCode));
        }

        /// <summary>
        /// Сохраняет значение простого свойства
        /// </summary>
        public static ServerQueryResult SaveParamValue(string connectionString, string[] parametres, string propValue)
        {
            return Run("Ошибка сохранения значения настройки", delegate
            {
                // For a simple property the display text is the value itself, and there is no
                // dictionary code.
                SetValue(connectionString, parametres, propValue, propValue, null);
                return new ServerQueryResult(null, true);
            });
        }

        /// <summary>
        /// Записи справочника свойства-списка с отметками выбранных (CHECKED, CODE, NAME)
        /// </summary>
        public static ServerQueryResult GetReferData(string connectionString, string[] parametres)
        {
            return Run("Ошибка получения списка значений настройки", delegate
            {
                // The length is checked before the three elements are read, so a short array fails
                // without touching the database.
                CheckParams(parametres, 3);
                return Packed(ServiceQuery.Execute(connectionString,
                    "exec DOC_SETTINGS_GET_REFER @cDocCode = @cDocCode, @cPropCode = @cPropCode, @nUser = @nUser",
                    new string[] { "refer" },
                    ServiceQuery.Param("@cDocCode", parametres[0]),
                    ServiceQuery.Param("@cPropCode", parametres[1]),
                    ServiceQuery.Param("@nUser", ServiceQuery.IntValue(parametres[2]))));
            });
        }

        /// <summary>
        /// Сохраняет свойство-список: коды strValues, отмеченные в checkedList ("1"/"True"), через запятую
        /// </summary>
        /// <param name="dictName">код справочника свойства</param>
        /// <param name="displayValue">отображаемое значение</param>
        public static ServerQueryResult SaveRefers(string connectionString, string[] parametres, string dictName,
                                                   string[] strValues, string[] checkedList, string displayValue)
        {
            return Run("Ошибка сохранения списка значений настройки", delegate
            {
                // Codes and check marks pair by index, so a mismatch throws before anything is
                // saved.
                if (strValues == null || checkedList == null || strValues.Length != checkedList.Length)
                    throw new ArgumentException("Число значений не совпадает с числом отметок");
                List<string> codes = new List<string>();
                for (int i = 0; i < strValues.Length; i++)
                {
                    bool isChecked;
                    // An item counts as checked if its mark is "1" or parses as true;
                    // bool.TryParse ignores case, so "True" and "true" both count. For example,
                    // values {A, B, C} with marks {"1", "0", "True"} give "A,C". If nothing is
                    // checked, an empty string is saved.
                    if (checkedList[i] == "1" || (bool.TryParse(checkedList[i], out isChecked) && isChecked))
                        codes.Add(strValues[i]);
                }
                // dictName is stored as the property's dictionary code, next to the joined codes
                // and the display text.
                SetValue(connectionString, parametres, string.Join(",", codes.ToArray()), displayValue, dictName);
                return new ServerQueryResult(null, true);
            });
        }

        /// <summary>
        /// Отображаемое значение свойства для пользователя
        /// </summary>
        /// <returns>в Data - строка</returns>
        public static ServerQueryResult GetPropertyValue(string connectionString, string[] parameters)
        {
            return Run("Ошибка получения значения настройки", delegate
            {
                CheckParams(parameters, 3);
                // Passing no user list limits the query to the one property and the one user
                // given.
                DataTable values = GetValues(connectionString, parameters[0], parameters[1], parameters[2], null).Tables[0];
                // When no row comes back the result is an empty string with success. Only the
                // first row's DISPLAY_VALUE is used.
                string display = values.Rows.Count == 0 ? "" : values.Rows[0]["DISPLAY_VALUE"].ToString();
                return new ServerQueryResult(display, true);
            });
        }

        /// <summary>
        /// Сбрасывает свое значение свойства пользователя (или всех пользователей) к общему
        /// </summary>
        private static ServerQueryResult Reset(string connectionString, string[] parametres, bool all)
        {
            // The one procedure serves both the single-user reset and the reset for everyone; the
            // all flag chooses between them. Callers wrap this method in Run.
            CheckParams(parametres, 3);
            ServiceQuery.Execute(connectionString,
                "exec DOC_SETTINGS_RESET @cDocCode = @cDocCode, @cPropCode = @cPropCode, @nUser = @nUser, @nAll = @nAll", null,
                ServiceQuery.Param("@cDocCode", parametres[0]),
                ServiceQuery.Param("@cPropCode", parametres[1]),
                ServiceQuery.Param("@nUser", ServiceQuery.IntValue(parametres[2])),
                ServiceQuery.Param("@nAll", all ? 1 : 0));
            // The success result is built here so that the callers can pass this method straight
            // to Run.
            return new ServerQueryResult(null, true);
        }

        /// <summary>
        /// Сбрасывает значение свойства пользователя
        /// </summary>
        public static ServerQueryResult ResetProperty(string connectionString, string[] parametres)
        {
            return Run("Ошибка сброса значения настройки", () => Reset(connectionString, parametres, false));
        }

        /// <summary>
        /// Сбрасывает значение свойства у всех пользователей
        /// </summary>
        public static ServerQueryResult ResetSubPropValueAll(string connectionString, string[] parametres)
        {
            return Run("Ошибка сброса значения настройки для всех пользователей", () => Reset(connectionString, parametres, true));
        }

        #endregion

        #region Автоматы операций

        /// <summary>
        /// Узлы автомата (операции O, функции F, условия C)
        /// </summary>
        private static DataTable GetNodes(string connectionString, string docCode, string automatName)
        {
            // The complete tree of one automaton of one document is loaded. Deletion checks, SQL
            // generation, export and import replacement all filter this table in memory instead of
            // querying the database per node.
            return ServiceQuery.Execute(connectionString, "exec AUTOMAT_GET @cDocCode = @cDocCode, @cAutomat = @cAutomat",
                                        new string[] { "oper" },
                                        ServiceQuery.Param("@cDocCode", docCode),
                                        ServiceQuery.Param("@cAutomat", automatName)).Tables[0];
        }

        /// <summary>
        /// Добавляет (link пустой) или изменяет узел автомата; пустые значения при изменении не меняются
        /// </summary>
        /// <returns>линк узла</returns>
        private static string SaveNode(string connectionString, string link, string docCode, string automatName, string parentLink,
                                       string type, string code, string name, string oper, string value, string checks)
        {
            // A null link goes through IntValue like any other link. The procedure decides between
            // adding and updating, and the new or existing LINK is read from the first row of the
            // first returned table.
            DataTable saved = ServiceQuery.Execute(connectionString,
                "exec AUTOMAT_ITEM_SAVE @nLink = @nLink, @cDocCode = @cDocCode, @cAutomat = @cAutomat, @nParent = @nParent, " +
                "@cType = @cType, @cCode = @cCode, @cName = @cName, @cOperator = @cOperator, @cValue = @cValue, @cChecks = @cChecks", null,
                ServiceQuery.Param("@nLink", ServiceQuery.IntValue(link)),
                ServiceQuery.Param("@cDocCode", docCode),
                ServiceQuery.Param("@cAutomat", automatName),
                ServiceQuery.Param("@nParent", ServiceQuery.IntValue(parentLink)),
                ServiceQuery.Param("@cType", type),
                ServiceQuery.Param("@cCode", code),
                ServiceQuery.Param("@cName", name),
                ServiceQuery.Param("@cOperator", oper),
                ServiceQuery.Param("@cValue", value),
                ServiceQuery.Param("@cChecks", checks)).Tables[0];
            return saved.Rows[0]["LINK"].ToString();
        }

        /// <summary>
        /// Удаляет узел автомата со всеми вложенными
        /// </summary>
        private static void DeleteNode(string connectionString, string link)
        {
            ServiceQuery.Execute(connectionString, "exec AUTOMAT_ITEM_DELETE @nLink = @nLink", null,
                                 ServiceQuery.Param("@nLink", ServiceQuery.IntValue(link)));
        }

        /// <summary>
        /// Элемент массива или null
        /// </summary>
        private static string Item(string[] values, int index)
        {
            // Reads optional trailing elements, such as the display text at index 3 of condValues
            // or the user at index 1 of exportParams. It returns null instead of throwing when the
            // array is too short.
            return values != null && values.Length > index ? values[index] : null;
        }

        /// <summary>
        /// Операции автомата propCode документа docCode со всеми условиями
        /// </summary>
        public static ServerQueryResult GetOperData(string connectionString, string docCode, string propCode)
        {
            // The DataSet that owns the node table is packed, so the client receives a set rather
            // than a bare table.
            return Run("Ошибка получения операций автомата", () =>
                Packed(GetNodes(connectionString, docCode, propCode).DataSet));
        }

        /// <summary>
        /// Отображаемое значение условия: названия записей справочника с кодами condValue
        /// </summary>
        /// <param name="callParams">{код справочника, колонка кода, колонка названия}</param>
        /// <returns>в Data - названия через запятую</returns>
        public static ServerQueryResult GetOperConditionValue(string connectionString, string[] callParams, string[] condValue)
        {
            return Run("Ошибка получения значения условия", delegate
            {
                // callParams[1] and callParams[2] are used as column names when reading records,
                // so a name not present in the result throws and is reported through Run.
                CheckParams(callParams, 3);
                DataTable records = ServiceQuery.Execute(connectionString, "exec GET_DOC_LIST @cObjCode = @cObjCode", null,
                                                         ServiceQuery.Param("@cObjCode", callParams[0])).Tables[0];
                // A null condValue gives no codes and an empty result. Names follow the order of
                // the records, not of condValue: records (1, One), (2, Two) with condValue {"2",
                // "1"} give "One, Two".
                List<string> codes = new List<string>(condValue ?? new string[0]);
                List<string> names = new List<string>();
                foreach (DataRow row in records.Rows)
                {
                    if (codes.Contains(row[callParams[1]].ToString()))
                        names.Add(row[callParams[2]].ToString());
                }
                return new ServerQueryResult(string.Join(", ", names.ToArray()), true);
            });
        }

        /// <summary>
        /// Удаляет операцию {линк, код} автомата
        /// </summary>
        public static ServerQueryResult OperDelete(string connectionString, string automatName, string docCode, string operLink, string operCode)
        {
            return Run("Ошибка удаления операции", delegate
            {
                // Deletion goes ahead only if the link names an operation with that code inside
                // this automaton of this document. Single quotes in the code are doubled for the
                // DataTable filter literal.
                DataRow[] found = GetNodes(connectionString, docCode, automatName).Select(
                    string.Format("ITEM_TYPE = 'O' AND LINK = {0} AND CODE = '{1}'", ServiceQuery.IntValue(operLink), operCode.Replace("'", "''")));
                // Returning a failure instead of throwing means this case is not logged.
                if (found.Length == 0)
                    return new ServerQueryResult(null, false, "Операция не найдена", string.Format("Нет операции [{0}] {1}", operLink, operCode));
                DeleteNode(connectionString, operLink);
                return new ServerQueryResult(null, true);
            });
        }

        /// <summary>
        /// Удаляет узел автомата (функцию, условие) со всеми вложенными
        /// </summary>
        public static ServerQueryResult ItemCascadeDelete(string connectionString, string iLink)
        {
            return Run("Ошибка удаления элемента автомата", delegate
            {
                // No type or ownership check is made here; whatever node the link names is
                // deleted.
                DeleteNode(connectionString, iLink);
                return new ServerQueryResult(null, true);
            });
        }

        /// <summary>
        /// Добавляет операцию {код, название} в автомат autoId документа docId
        /// </summary>
        /// <returns>в Data - линк операции</returns>
        public static ServerQueryResult InsertOperation(string connectionString, string autoId, string docId, string operCode, string operName)
        {
            // A null link makes SaveNode add a new node: type O, with no parent, holding the code
            // and name.
            return Run("Ошибка добавления операции", () =>
                new ServerQueryResult(SaveNode(connectionString, null, docId, autoId, null, "O", operCode, operName, null, null, null), true));
        }

        /// <summary>
        /// Отмеченные коды условия link
        /// </summary>
        /// <returns>в Data - массив кодов</returns>
        public static ServerQueryResult GetConditionCheckedCodes(string connectionString, string docCode, string automatName, string link)
        {
            return Run("Ошибка получения отмеченных значений условия", delegate
            {
                // The node is looked up only within the given automaton. If no row matches, the
                // result is an empty array.
                DataRow[] found = GetNodes(connectionString, docCode, automatName).Select(
                    string.Format("LINK = {0}", ServiceQuery.IntValue(link)));
                string checks = found.Length == 0 ? "" : found[0]["CHECKS"].ToString();
                // CHECKS holds comma-joined codes, the form CondUpdate stores, so "A,B" comes back
                // as {"A", "B"} and an empty value as an empty array.
                return new ServerQueryResult(checks.Length == 0 ? new string[0] : checks.Split(','), true);
            });
        }

        /// <summary>
        /// Добавляет функцию funcType под parentLink и переносит в нее узлы childObjects
        /// </summary>
        /// <returns>в Data - линк функции</returns>
        public static ServerQueryResult FuncInsert(string connectionString, string funcType, string parentLink, string[] childObjects)
        {
            return Run("Ошибка добавления функции", delegate
            {
                // The function's CODE holds its type, which Condition reads in upper case to
                // decide how to join the children (AND, OR or NOT).
                string link = SaveNode(connectionString, null, null, null, parentLink, "F", funcType, null, null, null, null);
                // Each listed node is saved again with only its parent changed to the new
                // function. All other arguments are null and are left as they were. The moves are
                // separate calls, so a failure partway leaves the function and the children moved
                // so far in place.
                foreach (string child in childObjects ?? new string[0])
                    SaveNode(connectionString, child, null, null, link, null, null, null, null, null, null);
                return new ServerQueryResult(link, true);
            });
        }

        /// <summary>
        /// Изменяет тип функции и ее родителя
        /// </summary>
        public static ServerQueryResult FuncUpdate(string connectionString, string oid, string funcType, string parentLink)
        {
            // The function type is written into CODE. The returned link is whatever SaveNode
            // reports for the existing node.
            return Run("Ошибка изменения функции", () =>
                new ServerQueryResult(SaveNode(connectionString, oid, null, null, parentLink, null, funcType, null, null, null, null), true));
        }

        /// <summary>
        /// Добавляет условие {поле, оператор, значение, отображение} с отмеченными кодами checks
        /// </summary>
        /// <returns>в Data - линк условия</returns>
        public static ServerQueryResult CondInsert(string connectionString, string[] condValues, string[] checks, string parentLink)
        {
            // A null oid makes CondUpdate add a new condition instead of changing one.
            return CondUpdate(connectionString, null, condValues, checks, parentLink);
        }

        /// <summary>
        /// Изменяет условие oid (пустой oid - добавляет)
        /// </summary>
        public static ServerQueryResult CondUpdate(string connectionString, string oid, string[] condValues, string[] checks, string parentLink)
        {
            return Run("Ошибка сохранения условия", delegate
            {
                // condValues maps as follows: element 0 is the field (CODE), 1 the operator, 2 the
                // value, and the optional 3 the display text (NAME). checks is stored
                // comma-joined, or null when absent.
                CheckParams(condValues, 3);
                string link = SaveNode(connectionString, oid, null, null, parentLink, "C", condValues[0], Item(condValues, 3),
                                       condValues[1], condValues[2], checks == null ? null : string.Join(",", checks));
                return new ServerQueryResult(link, true);
            });
        }

        /// <summary>
        /// Текст SQL автомата: код операции документа по условиям
        /// </summary>
        /// <returns>в Data - текст запроса</returns>
        public static ServerQueryResult GenerateAutomatSql(string connectionString, string automatName, string documentCode)
        {
            return Run("Ошибка формирования запроса автомата", delegate
            {
                // The generated text is one SELECT CASE over #hdr with a WHEN for each operation.
                DataTable nodes = GetNodes(connectionString, documentCode, automatName);
                StringBuilder sql = new StringBuilder();
                sql.AppendFormat("-- автомат {0} документа {1}\r\nSELECT CASE", automatName, documentCode);
                // Operations are ordered by LINK, so when several match, the CASE returns the code
                // of the one with the lowest link. Each operation's subtree is joined with AND at
                // the top. For example, conditions a = 1 and b in {p, q} give WHEN ([a] = '1' AND
                // [b] IN ('p','q')) THEN 'X'. An operation with no children yields 1 = 1, which
                // matches every row.
                foreach (DataRow oper in nodes.Select("ITEM_TYPE = 'O'", "LINK"))
                {
                    sql.AppendFormat("\r\n  WHEN {0} THEN '{1}'", Condition(nodes, oper, "AND"), Quote(oper["CODE"]));
                }
                sql.Append("\r\n  END AS OPER\r\nFROM #hdr");
                return new ServerQueryResult(sql.ToString(), true);
            });
        }

        /// <summary>
        /// Условие узла: условия детей, соединенные функцией (AND, OR, NOT)
        /// </summary>
        private static string Condition(DataTable nodes, DataRow node, string function)
        {
            // A condition node is a leaf: it becomes a comparison and its function argument is
            // ignored.
            if (node["ITEM_TYPE"].ToString() == "C")
            {
                string field = "[" + node["CODE"] + "]";
                string oper = node["OPERATOR"].ToString().Trim().ToUpperInvariant();
                // IN is used when the operator is IN or when any checks are stored, whatever the
                // operator says. Each comma becomes a literal separator, so CHECKS "p,q" gives [f]
                // IN ('p','q').
                if (oper == "IN" || node["CHECKS"].ToString().Length > 0)
                    return string.Format("{0} IN ('{1}')", field, Quote(node["CHECKS"]).Replace(",", "','"));
                // Any other operator is placed as given between the bracketed field and the quoted
                // value; an operator ">=" with value 5 gives [f] >= '5'.
                return string.Format("{0} {1} '{2}'", field, oper, Quote(node["VALUE"]));
            }
            List<string> parts = new List<string>();
            // Children are found by PARENT_LINK and ordered by LINK. The link is inserted into the
            // filter without quotes, which relies on the loaded LINK values being numeric.
            foreach (DataRow child in nodes.Select("PARENT_LINK = " + node["LINK"], "LINK"))
            {
                // A function child joins its own children with its own code. Any other child is
                // passed AND, which a leaf condition ignores.
                string childFunction = child["ITEM_TYPE"].ToString() == "F" ? child["CODE"].ToString().Trim().ToUpperInvariant() : "AND";
                parts.Add(Condition(nodes, child, childFunction));
            }
            // An operation or function with no children becomes a condition that is always true.
            if (parts.Count == 0)
                return "1 = 1";
            // NOT joins its children with AND and negates the whole group: children a and b give
            // NOT (a AND b).
            if (function == "NOT")
                return "NOT (" + string.Join(" AND ", parts.ToArray()) + ")";
            // Any code other than OR, including unknown ones, joins the children with AND.
            return "(" + string.Join(" " + (function == "OR" ? "OR" : "AND") + " ", parts.ToArray()) + ")";
        }

        /// <summary>
        /// Значение для строкового литерала SQL
        /// </summary>
        private static string Quote(object value)
        {
            // Single quotes are doubled for a SQL string literal. DBNull converts to an empty
            // string, so a missing value becomes ''.
            return value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Выгрузка операций автомата (выбранных или всех) с условиями в XML
        /// </summary>
        /// <returns>в Data - упакованная строка XML</returns>
        public static ServerQueryResult ExportOperations(string connectionString, string automatName, string documentCode,
                                                         string[] operLinks, bool allExport)
        {
            return Run("Ошибка выгрузки операций автомата", delegate
            {
                // The whole tree is loaded once and then filtered in memory.
                DataTable nodes = GetNodes(connectionString, documentCode, automatName);
                List<string> links = new List<string>(operLinks ?? new string[0]);
                DataSet export = new DataSet("AUTOMAT");
                // Clone copies the schema without rows. The name NODE is the table
                // ImportOperations looks for.
                DataTable exported = nodes.Clone();
                exported.TableName = "NODE";
                export.Tables.Add(exported);
                // Links are compared as strings against the client's list. allExport ignores the
                // list entirely.
                foreach (DataRow oper in nodes.Select("ITEM_TYPE = 'O'", "LINK"))
                {
                    if (allExport || links.Contains(oper["LINK"].ToString()))
                        CopyBranch(nodes, oper, exported);
                }
                // GetXml writes data without a schema and skips null columns, so on import every
                // column is read back as a string and some columns may be absent.
                return Packed(export.GetXml());
            });
        }

        /// <summary>
        /// Копирует узел со всеми вложенными
        /// </summary>
        private static void CopyBranch(DataTable nodes, DataRow node, DataTable target)
        {
            // ImportRow keeps the original LINK and PARENT_LINK values. Import needs them only to
            // reconnect each child to its parent.
            target.ImportRow(node);
            foreach (DataRow child in nodes.Select("PARENT_LINK = " + node["LINK"], "LINK"))
                CopyBranch(nodes, child, target);
        }

        /// <summary>
        /// Загрузка операций из XML выгрузки; replace - сначала удалить операции с теми же кодами
        /// </summary>
        /// <returns>в Data - число загруженных операций</returns>
        public static ServerQueryResult ImportOperations(string connectionString, string automatName, string documentCode,
                                                         string importData, bool replace)
        {
            return Run("Ошибка загрузки операций автомата", delegate
            {
                // Without a schema, ReadXml infers the tables, and every column comes back as a
                // string.
                DataSet import = new DataSet();
                import.ReadXml(new StringReader(importData));
                DataTable imported = import.Tables["NODE"];
                // Data without a NODE table throws, which Run reports as a failed result.
                if (imported == null)
                    throw new InvalidDataException("В данных нет операций автомата");
                // Only operations are import roots; functions and conditions come in beneath them
                // through ImportBranch.
                DataRow[] opers = imported.Select("ITEM_TYPE = 'O'");
                // Replacing deletes every existing operation with a matching code before anything
                // is added. These are separate calls, so a failure during import can leave old
                // operations deleted without their replacements.
                if (replace)
                {
                    DataTable present = GetNodes(connectionString, documentCode, automatName);
                    foreach (DataRow oper in opers)
                    {
                        foreach (DataRow old in present.Select(string.Format("ITEM_TYPE = 'O' AND CODE = '{0}'", Quote(oper["CODE"]))))
                            DeleteNode(connectionString, old["LINK"].ToString());
                    }
                }
                // Without replace, an imported operation is added next to any existing one with
                // the same code.
                foreach (DataRow oper in opers)
                    ImportBranch(connectionString, documentCode, automatName, imported, oper, null);
                // Data holds an int: the number of operation rows in the import, not the total
                // number of nodes.
                return new ServerQueryResult(opers.Length, true);
            });
        }

        /// <summary>
        /// Добавляет узел выгрузки под parentLink и его вложенные узлы под него
        /// </summary>
        private static void ImportBranch(string connectionString, string docCode, string automatName, DataTable imported, DataRow node, string parentLink)
        {
            // Every node gets a new link from SaveNode. The exported LINK is used only to find the
            // node's children.
            string link = SaveNode(connectionString, null, docCode, automatName, parentLink, node["ITEM_TYPE"].ToString(),
                                   Text(node, "CODE"), Text(node, "NAME"), Text(node, "OPERATOR"), Text(node, "VALUE"), Text(node, "CHECKS"));
            // If the XML has no PARENT_LINK column, no exported row had a parent, so there are no
            // children to add.
            if (!imported.Columns.Contains("PARENT_LINK"))
                return;
            // The comparison uses a quoted string because the inferred columns are strings. Each
            // child is saved under the link just created for its parent.
            foreach (DataRow child in imported.Select(string.Format("PARENT_LINK = '{0}'", Quote(node["LINK"]))))
                ImportBranch(connectionString, docCode, automatName, imported, child, link);
        }

        /// <summary>
        /// Значение колонки выгрузки или null (пустые значения в XML не пишутся)
        /// </summary>
        private static string Text(DataRow row, string column)
        {
            // Missing columns and null values both come back as null, so SaveNode receives null
            // for anything the export skipped.
            return row.Table.Columns.Contains(column) && !row.IsNull(column) ? row[column].ToString() : null;
        }

        #endregion

        #region Форматы примечаний

        /// <summary>
        /// Формат примечания свойства propCode для пользователя (QUERY_ID, TEMPLATE, FIELDS, TITLE)
        /// </summary>
        public static ServerQueryResult GetFmtData(string connectionString, string docCode, string propCode, string userId)
        {
            // The format is read for the given user and then packed for the client.
            return Run("Ошибка получения формата примечания", () =>
                Packed(GetFmt(connectionString, docCode, propCode, userId)));
        }

        /// <summary>
        /// Форматы примечаний из FMT_PRIM_GET
        /// </summary>
        private static DataSet GetFmt(string connectionString, string docCode, string propCode, string userId)
        {
            // A null propCode asks for the formats of all properties, which ExportFmtPrim relies
            // on.
            return ServiceQuery.Execute(connectionString, "exec FMT_PRIM_GET @cDocCode = @cDocCode, @cPropCode = @cPropCode, @nUser = @nUser",
                                        new string[] { "fmt" },
                                        ServiceQuery.Param("@cDocCode", docCode),
                                        ServiceQuery.Param("@cPropCode", ServiceQuery.Value(propCode)),
                                        ServiceQuery.Param("@nUser", ServiceQuery.IntValue(userId)));
        }

        /// <summary>
        /// Сохраняет формат примечания (пустые значения не меняются)
        /// </summary>
        private static ServerQueryResult SetFmt(string connectionString, string docCode, string propCode, string userId,
                                                string queryId, string template, string fields, string title)
        {
            ServiceQuery.Execute(connectionString,
                "exec FMT_PRIM_SET @cDocCode = @cDocCode, @cPropCode = @cPropCode, @nUser = @nUser, @cQueryId = @cQueryId, " +
                "@cTemplate = @cTemplate, @cFields = @cFields, @cTitle = @cTitle", null,
                ServiceQuery.Param("@cDocCode", docCode),
                ServiceQuery.Param("@cPropCode", ServiceQuery.Value(propCode)),
                ServiceQuery.Param("@nUser", ServiceQuery.IntValue(userId)),
                ServiceQuery.Param("@cQueryId", queryId),
                ServiceQuery.Param("@cTemplate", template),
                ServiceQuery.Param("@cFields", fields),
                ServiceQuery.Param("@cTitle", title));
            // The success result is built here so callers can pass this method straight to Run.
            return new ServerQueryResult(null, true);
        }

        /// <summary>
        /// Сохраняет запрос, по которому строятся примечания документа
        /// </summary>
        public static ServerQueryResult SetFmtQueryId(string connectionString, string docCode, string queryId, string userId)
        {
            // Only the query is set here; template, fields and title are passed as null.
            return Run("Ошибка сохранения запроса примечания", () =>
                SetFmt(connectionString, docCode, null, userId, queryId, null, null, null));
        }

        /// <summary>
        /// Сохраняет формат примечания: шаблон, поля шаблона, название
        /// </summary>
        public static ServerQueryResult SaveFmtPrim(string connectionString, string docCode, string propCode,
                                                    string template, string fields, string title, string userId)
        {
            // The query is passed as null here, so this call and SetFmtQueryId write separate
            // fields of the same format.
            return Run("Ошибка сохранения формата примечания", () =>
                SetFmt(connectionString, docCode, propCode, userId, null, template, fields, title));
        }

        /// <summary>
        /// Выгрузка форматов примечаний документа в XML
        /// </summary>
        /// <param name="exportParams">{код документа, пользователь}</param>
        /// <returns>в Data - упакованная строка XML</returns>
        public static ServerQueryResult ExportFmtPrim(string connectionString, string[] exportParams)
        {
            return Run("Ошибка выгрузки форматов примечаний", delegate
            {
                // Only the document code is required. The user is optional and, if omitted, is
                // passed on as null.
                CheckParams(exportParams, 1);
                DataSet fmt = GetFmt(connectionString, exportParams[0], null, Item(exportParams, 1));
                // The DataSet name becomes the root element of the exported XML.
                fmt.DataSetName = "FMT_PRIM";
                return Packed(fmt.GetXml());
            });
        }

        #endregion
    }
}
