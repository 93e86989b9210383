/*
 * Binds a document's per-control macro text and auto-calculations to events, and runs the macros
 * when those events fire. Bind walks the controls once and does two things: it stores calculation
 * objects in a shared list that ColumnChangingHandler re-evaluates on data changes, and it parses
 * each control's XML command text into FunctionRecord lists keyed by object code and handler name.
 * The control events pass through ExecuteMacros into EvaluateFunction, which sends each function
 * name to one of the reserved macros. Most of those build DictionaryCallParametres and go through
 * CallDict, which opens the dictionary and passes the chosen values to a selection handler or to
 * InsertSelectedValues. SetRbsAccount and BindDS instead build SQL text, run it on the server and
 * write the returned rows back into the document.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized; //StringDictionary
    using System.Data;
    using System.Globalization;
    using System.Windows.Forms;
    using System.Xml;
    using global::KSCommon;
    using global::KSCommon.Services;
    using Infragistics.Win.UltraWinGrid;
    using VALSANO.Web.SmartBudget.Interfaces;
    using VALSANO.Web.SmartBudget.KSBase;
    using VALSANO.Web.SmartBudget.KSCommon;
    using VALSANO.Web.SmartBudget.KSPrimary;
    using Misc = VALSANO.Web.SmartBudget.KSPrimary.Misc;

    /// <summary>
    /// Обработчик макросов и автообработки при изменении параметров в документах
    /// </summary>
    internal class MacroProcessor
    {
        /// <summary>
        /// Признак вызова справочника из функции Valid 
        /// </summary>
        private bool m_prepareDictionary;

        /// <summary>
        /// Список автовычисляемых выражений
        /// </summary>
        private readonly List<AutoCalculationBase> m_calcExpressions;

        /// <summary>
        /// Словарь разобранных команд контролов
        /// </summary>
        private readonly Dictionary<string, List<FunctionRecord>> m_functionList;

        /// <summary>
        /// Создает экземпляр обработчика макросов и автообработки для документа
        /// </summary>
        public MacroProcessor()
        {
            // Filled only by Bind. Read by ColumnChangingHandler on every column change and by
            // SetCalculationsState, so calculations take effect only after Bind has run.
            m_calcExpressions = new List<AutoCalculationBase>();
            // Keys come from GetMacroKey, for example "X1.ControlDictMethod". A value can be null
            // when the control's XML did not parse; ExecuteMacros treats that the same as a
            // missing key.
            m_functionList = new Dictionary<string, List<FunctionRecord>>();
        }

        /// <summary>
        /// Биндит функции контролов, автообработку
        /// </summary>
        /// <param name="document">Документ</param>
        public void Bind(Document document)
        {
            // Dictionary.Add throws on an existing key. Bind therefore expects distinct ObjCode
            // values per handler and must be called only once per instance.
            foreach (ControlTemplate item in document.Controls)
            {
                // A control may carry both kinds of calculation text. Both objects then go into
                // the list and are evaluated, but CalculationObject ends up holding the numeric
                // one, which is assigned second.
                if (!Misc.IsStringEmpty(item.AutoStrClaculation))
                {
                    var logic = new AutoStrCalculation(document, item);
                    item.CalculationObject = logic;
                    m_calcExpressions.Add(logic);
                }
                if (!Misc.IsStringEmpty(item.AutoNumCalculation))
                {
                    var logic = new AutoNumCalculation(document, item);
                    item.CalculationObject = logic;
                    m_calcExpressions.Add(logic);
                }

                if (!Misc.IsStringEmpty(item.ControlDictMethod))
                {
                    ClientLogger.Debug(string.Format("Разбираем ControlDictMethod для {0}", item.ObjCode));
                    // ParseCommand returns null for empty or malformed XML. The null is still
                    // stored and the handler still subscribed, so the event later logs "not found"
                    // and reports false.
                    var list = ParseCommand(item.ControlDictMethod);
                    m_functionList.Add(GetMacroKey(item, "ControlDictMethod"), list);
                    // CallDictionary is routed to ExecuteMacros under the "ControlDictMethod" key;
                    // the lost-focus event below uses the "ControlLostFocusMethod" key in the same
                    // way.
                    item.CallDictionary += CallDictionaryHandler;
                }
                if (!Misc.IsStringEmpty(item.ControlLostFocusMethod))
                {
                    ClientLogger.Debug(string.Format("Разбираем ControlLostFocusMethod для {0}", item.ObjCode));
                    var list = ParseCommand(item.ControlLostFocusMethod);
                    m_functionList.Add(GetMacroKey(item, "ControlLostFocusMethod"), list);
                    item.LostFocus += LostFocusHandler;
                }
            }

            // Биндим события изменения данных
            document.Data.ColumnChanging += ColumnChangingHandler;
        }

        /// <summary>
        /// Возвращает ключ для поиска макросов контрола
        /// </summary>
        /// <param name="control">Контрол</param>
        /// <param name="handlerName">Обработчик</param>
        /// <returns>Ключ поиска</returns>
        private static string GetMacroKey(IControl control, string handlerName)
        {
            // Builds the key from the object code and the handler name joined by a dot: ObjCode
            // "X1" with "ControlLostFocusMethod" gives "X1.ControlLostFocusMethod". Bind and the
            // event handlers must use the same handler names for lookups to match.
            return string.Format("{0}.{1}", control.ObjCode, handlerName);
        }

        /// <summary>
        /// Изменение данных в таблице
        /// </summary>
        /// <param name="sender">Источник события</param>
        /// <param name="args">Аргументы события</param>
        private void ColumnChangingHandler(object sender, DataColumnChangeEventArgs args)
        {
            // DataTable raises ColumnChanging before the new value is stored. Every calculation
            // whose Contains reports the changed column is evaluated, in the order Bind added
            // them.
            foreach (var item in m_calcExpressions)
            {
                // Each calculation has its own try block. One failing expression is logged and
                // does not stop the remaining calculations or the data change itself.
                try
                {
                    if (item.Contains(args.Column))
                    {
                        item.Evaluate();
                    }
                }
                catch (Exception e)
                {
                    ClientLogger.Error("Ошибка автовычисления параметров", e);
                }
            }
        }

        /// <summary>
        /// Разбирает XML-текст описания команд для контрола
        /// </summary>
        /// <param name="xmlCommandString">XML-текст параметров</param>
        /// <returns>Разобранный XML для вызова команд и функций</returns>
        private static List<FunctionRecord> ParseCommand(string xmlCommandString)
        {
            // Any XML or attribute error ends up in the catch below, which logs the raw text and
            // returns null, the same result as empty input.
            try
            {
                if (Misc.IsStringEmpty(xmlCommandString))
                {
                    ClientLogger.Error("Пустая строка макросов. Возвращаемся");
                    return null;
                }

                var doc = new XmlDocument();
                doc.LoadXml(xmlCommandString);

                XmlNode functions = null;
                // Only top-level nodes are searched, so an XML declaration is passed over. The
                // root must be named "functions", in any letter case, as in <functions><function
                // Name="getdict"><param Name="cDict"
                // Type="string"><value>...</value></param></function></functions>.
                foreach (XmlNode item in doc.ChildNodes)
                {
                    if (item.Name.Equals("functions", StringComparison.InvariantCultureIgnoreCase))
                    {
                        functions = item;
                        break;
                    }
                }

                if (functions == null)
                {
                    ClientLogger.Error("Не найдено описание функций. Возвращаемся");
                    return null;
                }

                var funcList = new List<FunctionRecord>();
                // Every child of the root must be a "function" element. Anything else, including
                // comment nodes, is logged and skipped rather than failing the whole text.
                foreach (XmlNode function in functions.ChildNodes)
                {
                    if (!function.Name.Equals("function", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ClientLogger.Error(string.Format("Неверная запись вызываемой функции [{0}]", function.OuterXml));
                        continue;
                    }

                    if (function.Attributes["Name"] == null)
                    {
                        ClientLogger.Error(string.Format("Не найден атрибут Name для функции [{0}]", function.OuterXml));
                        continue;
                    }
                    if (Misc.IsStringEmpty(function.Attributes["Name"].Value))
                    {
                        ClientLogger.Error(string.Format("Не задано имя макро функции [{0}]", function.OuterXml));
                        continue;
                    }
                    // The name is lower-cased so that EvaluateFunction's switch, which uses only
                    // lower-case labels, matches any spelling: Name="GetDict" becomes "getdict".
                    var functionRecord = new FunctionRecord(function.Attributes["Name"].Value.ToLower());

                    // A parameter needs both a Name and a Type attribute. A parameter lacking
                    // either is skipped, while its function is still kept with its other
                    // arguments.
                    foreach (XmlNode parametr in function.ChildNodes)
                    {
                        if (!parametr.Name.Equals("param", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ClientLogger.Error(string.Format("Неверная запись параметра функции [{0}]", parametr.OuterXml));
                            continue;
                        }

                        if (parametr.Attributes["Name"] == null)
                        {
                            ClientLogger.Error(string.Format("Не найден атрибут Name для параметра функции [{0}]", parametr.OuterXml));
                            continue;
                        }
                        if (parametr.Attributes["Type"] == null)
                        {
                            ClientLogger.Error(string.Format("Не найден атрибут Type для параметра функции [{0}]", parametr.OuterXml));
                            continue;
                        }
                        // Type goes to the constructor. Child elements "value" and "rel" fill
                        // Value and Rel, other children are ignored, and if one occurs twice the
                        // last occurrence wins.
                        var paramRecord = new ParamRecord(parametr.Attributes["Type"].Value);
                        foreach (XmlNode prop in parametr.ChildNodes)
                        {
                            if (prop.Name.Equals("value", StringComparison.InvariantCultureIgnoreCase))
                            {
                                paramRecord.Value = prop.InnerText;
                            }
                            else if (prop.Name.Equals("rel", StringComparison.InvariantCultureIgnoreCase))
                            {
                                paramRecord.Rel = prop.InnerText;
                            }
                        }

                        // The argument key is the Name attribute exactly as written, so the macros
                        // below look up names such as "cDict" with that spelling and case.
                        functionRecord.Arguments.Add(parametr.Attributes["Name"].Value, paramRecord);
                    }

                    funcList.Add(functionRecord);
                }

                // The list can be empty when no function element was valid. ExecuteMacros then
                // loops over nothing and reports true.
                return funcList;
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Format("Неверный формат XML команды для [{0}]", xmlCommandString), e);
            }

            return null;
        }

        /// <summary>
        /// Обработчик вызова обработчика контрола
        /// </summary>
        /// <param name="sender">Источник события</param>
        /// <param name="arg">Параметры Control Handler</param>
        private void CallDictionaryHandler(IControl sender, ControlHandlerArgs arg)
        {
            try
            {
                // A null argument becomes an empty string, which PrepareGetDictArgs treats as "no
                // initial value".
                string value = string.Empty;

                if (arg.Argument != null)
                {
                    value = arg.Argument.ToString();
                }

                // The macro result is not passed back to the control here. Only an exception is
                // reported, both in the log and to the user.
                ExecuteMacros(sender, GetMacroKey(sender, "ControlDictMethod"), value);
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка вызова справочника", e);
                MessageBox.Show("Ошибка вызова справочника", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Обработчик потери фокуса для контрола
        /// </summary>
        /// <param name="sender">Источник события</param>
        /// <param name="arg">Параметры Control Handler</param>
        private void LostFocusHandler(IControl sender, ControlHandlerArgs arg)
        {
            try
            {
                // Argument is taken only if it is a string; any other type is passed as null.
                // Proceed receives the combined macro result, and on an exception it is left as
                // the caller set it.
                arg.Proceed = ExecuteMacros(sender, GetMacroKey(sender, "ControlLostFocusMethod"), arg.Argument as string);
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка потери фокуса контрола", e);
                MessageBox.Show("Ошибка проверки данных", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Выполняет список макросов, связанных с контролом
        /// </summary>
        /// <param name="control">Контрол, инициировавший выполнение</param>
        /// <param name="macrosKey">Ключ списка обработчиков</param>
        /// <param name="value">Исходное значение контрола</param>
        private bool ExecuteMacros(IControl control, string macrosKey, string value)
        {
            // A control with no parsed macros for this handler (none bound, or a text that did not
            // parse) reports false, which stops the caller's processing.
            if (!m_functionList.ContainsKey(macrosKey) || m_functionList[macrosKey] == null)
            {
                // With no parsed list the result is false, which for lost focus clears Proceed on
                // the control.
                ClientLogger.Error(string.Format("Не найден обработчик {0}", macrosKey));
                return false;
            }

            // Starts true and is combined with &&, so after the first false result the remaining
            // functions are not evaluated at all. For example, with [getdict → false,
            // setfieldstoempty] the clearing never runs.
            bool result = true;
            List<FunctionRecord> macros = m_functionList[macrosKey];

            foreach (var item in macros)
            {
                result = result && EvaluateFunction(control, item, value);
            }

            return result;
        }
        
        /// <summary>
        /// Вычисление функции
        /// </summary>
        /// <param name="control">Контрол, инициировавший событие</param>
        /// <param name="macro">Описание макро</param>
        /// <param name="value">Исходное значение контрола на клиенте</param>
        /// <returns>Результат обработки макро: true - продолжить обработку, false - прекратить обработку макросов</returns>
        private bool EvaluateFunction(IControl control, FunctionRecord macro, string value)
        {
            try
            {
                // The Handled flag guards against re-entry. Valid calls ExecuteMacros on the same
                // ControlDictMethod list, which reaches this same "valid" record again. Because it
                // is already marked, that call returns true, and only the other functions in the
                // list run.
                if (macro.Handled)
                {
                    return true;
                }

                macro.Handled = true;

                bool result;
                switch (macro.FunctionName)
                {
                    case "getdict": // Вызов справочника
                        result = GetDict(control, macro.Arguments, value);
                        break;
                    case "valid": // Фильтрация справочника по значению параметра
                        // While Valid runs, this flag makes every nested CallDict try dict.Prepare
                        // before showing the dictionary. It is cleared again once Valid returns
                        // normally.
                        m_prepareDictionary = true;
                        result = Valid(control, macro.Arguments);
                        m_prepareDictionary = false;
                        break;
                    case "getdictbk": // Вызов множественного справочника для BK
                        result = GetDictBk(control, macro.Arguments, value);
                        break;
                    case "setrbsaccount": // Подстановка значения счета РБС
                        result = SetRbsAccount(control, macro.Arguments);
                        break;
                    case "getdictrelbk": // Получение связанных бюджетных классификаторов
                        result = GetDictRelBK(control, macro.Arguments, value);
                        break;
                    case "setfieldstoempty": // Очистка поля (полей) грида
                        result = SetFieldsToEmpty(control, macro.Arguments);
                        break;
                    case "bindds": // Перепривязка данных грида для доп инфо
                        result = BindDS(control, macro.Arguments);
                        break;
                    case "getotbor": // Множественный выбор бюджетной строки
                        result = GetOtbor(control, macro.Arguments, value);
                        break;
                    case "getdictc": // Вызов К(ВР)
                        result = GetDictC(control, macro.Arguments, value);
                        break;
                    // An unknown name yields false, so within ExecuteMacros the rest of the list
                    // is skipped.
                    default: // Неизвестная функция
                        ClientLogger.Error(string.Format("Вызов неизвестной функции {0}", macro.FunctionName));
                        result = false;
                        break;
                }

                // Handled is cleared on both the normal path and the exception path, so the same
                // macro can run again on the next event.
                macro.Handled = false;
                return result;
            }
            catch
            {
                // The exception is rethrown after the flag is cleared, so the calling event
                // handler logs it and shows its message box.
                macro.Handled = false;
                throw;
            }
        }

        /// <summary>
        /// Включение/выключение автовычисляемых выражений
        /// </summary>
        /// <param name="enabled">Включить, если true</param>
        public void SetCalculationsState(bool enabled)
        {
            // Only switches the Enabled flag of each calculation. The list stays the same, so
            // calculations are turned back on simply by calling again with true.
            foreach (var item in m_calcExpressions)
            {
                item.Enabled = enabled;
            }
        }

        #region reserved macroses

        /// <summary>
        /// Готовит аргументы вызова справочника для функций GetDict и GetOtbor
        /// </summary>
        /// <param name="control">Контрол, инициировавший вызов функции</param>
        /// <param name="arguments">Параметры вызываемой функции</param>
        /// <param name="value">Значение контрола на клиенте</param>
        /// <returns>Параметры вызова справочника</returns>
        private static DictionaryCallParametres PrepareGetDictArgs(
            IControl control, IDictionary<string, ParamRecord> arguments, string value)
        {
            // Defaults come from the control's own dictionary field and column lists. Macro
            // arguments present in the XML then override them one by one.
            DictionaryCallParametres result = new DictionaryCallParametres();
            result.Doc = control.DocumentControls.Document as Document;
            result.DictionaryFields = control.DictionaryFieldsList;
            result.ColumnsFields = control.DictionaryColumnList;
            result.ReferenceDocCode = control.DocumentControls.Document.Schema.ObjectProperties.Code;

            // An empty control value leaves Value unset, so the dictionary opens without an
            // initial value.
            if (!Misc.IsStringEmpty(value))
            {
                result.Value = value;
            }

            if (arguments.ContainsKey("cDict"))
            {
                result.DictionaryCode = arguments["cDict"].Value;
            }
            if (arguments.ContainsKey("cDictFields"))
            {
                result.DictionaryFields = arguments["cDictFields"].Value;
            }
            if (arguments.ContainsKey("cColFields"))
            {
                result.ColumnsFields = arguments["cColFields"].Value;
            }
            if (arguments.ContainsKey("cConditionCl"))
            {
                // The ParamRecord is assigned by reference, so the replacements below also change
                // the record stored in the parsed macro. "A lt; 5" becomes "A < 5", and a later
                // call finds nothing left to replace.
                result.ConditionClient = arguments["cConditionCl"];
                // XML не может принять символ "<", в справочнике это приходится
                // заменять на "lt;" или "qt;"
                result.ConditionClient.Value = result.ConditionClient.Value.Replace("lt;", "<");
                result.ConditionClient.Value = result.ConditionClient.Value.Replace("qt;", ">");
            }
            if (arguments.ContainsKey("bUseRefNastr"))
            {
                int mask;
                // The mask must be an integer written as text: "3" gives 3, while "x" logs an
                // error and falls back to 0. Without this argument the mask is left at its
                // default.
                if (int.TryParse(arguments["bUseRefNastr"].Value, out mask))
                {
                    result.RefNastrMask = mask;
                }
                else
                {
                    ClientLogger.Error(string.Format("Не удалось получить значение маски bUseRefNastr == {0}", arguments["bUseRefNastr"].Value));
                    result.RefNastrMask = 0;
                }
            }

            // The full argument dictionary is kept so that the selection handlers can read extra
            // keys, such as cFieldView, cCondErr and cMessage, that the fixed fields do not cover.
            result.CallArguments = arguments;
            return result;
        }

        /// <summary>
        /// Вызов справочника
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <param name="value">Исходное значение контрола</param>
        /// <returns>Результат: true - выполнить обработку контрола, false - прекратить</returns>
        /// <remarks>
        /// Параметры:
        /// * cDict        - код справочника
        /// * cConditionCl - условие отбора справочника
        /// * cDictFields  - поля справочника
        /// * cColFields   - колонки документа (имя привязки соотв. датасету)
        /// </remarks>
        private bool GetDict(IControl control, IDictionary<string, ParamRecord> arguments, string value)
        {
            // Plain dictionary call: same arguments as the four-argument overload, with filtering
            // by the budget classifier turned off.
            return GetDict(control, arguments, value, false);
        }

        /// <summary>
        /// Вызов справочника с возможной фильтрацией по БК
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <param name="value">Исходное значение контрола</param>
        /// <param name="filterBk">Признак фильтрации по БК</param>
        /// <returns>Результат: true - выполнить обработку контрола, false - прекратить</returns>
        /// <remarks>
        /// Параметры:
        /// * cDict        - код справочника
        /// * cConditionCl - условие отбора справочника
        /// * cDictFields  - поля справочника
        /// * cColFields   - колонки документа (имя привязки соотв. датасету)
        /// </remarks>
        private bool GetDict(IControl control, IDictionary<string, ParamRecord> arguments, string value, bool filterBk)
        {
            // Uses no init or selection handler, so the chosen values go straight to
            // InsertSelectedValues.
            var args = PrepareGetDictArgs(control, arguments, value);
            args.FilterBk = filterBk;
            return CallDict(control, args, null, null);
        }

        /// <summary>
        /// Вызов справочника множественного выбора для отбора бюджетных строк
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <param name="value">Исходное значение контрола</param>
        /// <returns>Результат: true - выполнить обработку контрола, false - прекратить</returns>
        /// <remarks>
        /// Параметры:
        /// * cDict        - код справочника
        /// * cConditionCl - условие отбора справочника
        /// * cDictFields  - поля справочника
        /// * cColFields   - колонки документа (имя привязки соотв. датасету)
        /// </remarks>
        private bool GetOtbor(IControl control, IDictionary<string, ParamRecord> arguments, string value)
        {
            // MultiSelect makes CallDict turn on row markers. The Otbor handlers then preselect
            // rows that already exist and rebuild the table from the selection.
            var args = PrepareGetDictArgs(control, arguments, value);
            args.MultiSelect = true;

            // InitOtborHandler runs after the dictionary is loaded and before it is shown;
            // OtborSelectedHandler runs after it closes.
            return CallDict(control, args, InitOtborHandler, OtborSelectedHandler);
        }

        /// <summary>
        /// Выполняет подготовку к вызову справочника для случая работы с Отбором
        /// </summary>
        private static void InitOtborHandler(IControl control, Dictionary dict, DictionaryCallParametres arg)
        {
            // Without a column mapping there is no table to read current rows from, so nothing is
            // preselected.
            if (Misc.IsStringEmpty(arg.ColumnsFields))
            {
                return;
            }

            // The first element of the first pair names the document table. That table's key field
            // values become the dictionary's selected links.
            string[][] pairs = CommonUtils.GetCallAliases(control, arg.ColumnsFields);
            if (pairs.Length == 0)
            {
                return;
            }

            string dataalias = pairs[0][0];
            string key = control.DocumentControls.Document.Data.Relations[dataalias].KeyField;
            var values = new List<string>();

            // The key of every existing row is marked as selected, so the dictionary opens with
            // the current selection already ticked.
            foreach (DataRow item in control.DocumentControls.Document.Data.Values.Tables[dataalias].Rows)
            {
                values.Add(item[key].ToString());
            }

            dict.SelectedLinks = values.ToArray();

            // A non-empty cFieldView is appended to the requested fields: "CODE,NAME" with "TITLE"
            // gives "CODE,NAME,TITLE". It is then the last value of each returned row, which
            // OtborSelectedHandler reads for display.
            if (dict.CallParams.CallArguments.ContainsKey("cFieldView"))
            {
                string field = dict.CallParams.CallArguments["cFieldView"].Value;
                if (!Misc.IsStringEmpty(field))
                {
                    dict.CallParams.DictionaryFields += string.Format(",{0}", field);
                }
            }
        }

        /// <summary>
        /// Обработка возвращённых из справочника множественных значений
        /// </summary>
        private static bool OtborSelectedHandler(IControl control, Dictionary dict, DictionaryCallParametres arg)
        {
            // An empty selection returns false and leaves the table untouched, so cancelling does
            // not wipe the existing rows.
            if (dict.MultiValues.Length == 0)
            {
                return false;
            }

            string[][] pairs = CommonUtils.GetCallAliases(control, arg.ColumnsFields);
            if (pairs.Length == 0)
            {
                return false;
            }

            string dataalias = pairs[0][0];
            // The same first-pair alias as in InitOtborHandler must exist as a table in the
            // document data; otherwise an error is logged and false is returned.
            if (!control.DocumentControls.Document.Data.Values.Tables.Contains(dataalias))
            {
                ClientLogger.Error(string.Format("Таблица {0} не найдена в документе", dataalias));
                return false;
            }

            string key = control.DocumentControls.Document.Data.Relations[dataalias].KeyField;
            var viewFiledSet = false;

            if (dict.CallParams.CallArguments.ContainsKey("cFieldView"))
            {
                string viewField = dict.CallParams.CallArguments["cFieldView"].Value;
                viewFiledSet = !Misc.IsStringEmpty(viewField);
            }

            DataTable table = control.DocumentControls.Document.Data.Values.Tables[dataalias];
            // The table is rebuilt, not merged: all existing rows are removed and one row is added
            // per selected dictionary row.
            table.Rows.Clear();
            string viewString = "";
            // For each selected row, value j goes to the column named by the second element of
            // pair j, and empty values become DBNull.
            for (int i = 0; i < dict.MultiValues.Length; i++)
            {
                DataRow newRow = table.NewRow();
                for (int j = 0; j < pairs.Length; j++)
                {
                    if (Misc.IsStringEmpty(dict.MultiValues[i][j]))
                    {
                        newRow[pairs[j][1]] = DBNull.Value;
                    }
                    else
                    {
                        newRow[pairs[j][1]] = dict.MultiValues[i][j];
                    }
                }

                if (viewFiledSet)
                {
                    // Collects the cFieldView value of each row, separated by ", ". For example
                    // "A" and "B" give "A, B, ", which is later trimmed to "A, B".
                    viewString = viewString + dict.MultiValues[i][dict.MultiValues[i].Length - 1] + ", ";
                }

                // The row's key comes from SelectedLinks at the same index. This assumes the
                // dictionary returns links in the same order as MultiValues.
                newRow[key] = dict.SelectedLinks[i];
                table.Rows.Add(newRow);
            }

            // Display text is chosen in this order: the collected view values, then the
            // dictionary's DisplayString, then a count such as "Отобрано : 3".
            if (!Misc.IsStringEmpty(viewString))
            {
                control.Text = viewString.Trim(' ', ',');
            }
            else
            {
                if (Misc.IsStringEmpty(dict.DisplayString))
                {
                    control.Text = string.Format("Отобрано : {0}", dict.MultiValues.Length);
                }
                else
                {
                    control.Text = dict.DisplayString;
                }
            }

            // The rebuilt rows are accepted, so they count as unchanged rather than newly added.
            table.AcceptChanges();

            return true;
        }

        /// <summary>
        /// Вызов К(ВР)-Бк
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <param name="value">Исходное значение контрола</param>
        /// <returns>Результат: true - выполнить обработку контрола, false - прекратить</returns>
        /// <remarks>
        /// Параметры:
        /// * cDict        - код справочника
        /// * cConditionCl - условие отбора справочника
        /// * cDictFields  - поля справочника
        /// * cColFields   - колонки документа (имя привязки соотв. датасету)
        /// </remarks>
        private bool GetDictC(IControl control, IDictionary<string, ParamRecord> arguments, string value)
        {
            // Same as GetDict but without BK filtering. Values pass through a consistency check
            // before they are inserted.
            var args = PrepareGetDictArgs(control, arguments, value);
            return CallDict(control, args, null, GetDictCSelectedHandler);
        }

        /// <summary>
        /// Обработка результатов вызова справочника для К(ВР)
        /// </summary>
        private static bool GetDictCSelectedHandler(IControl control, Dictionary dict, DictionaryCallParametres arg)
        {
            // Both cCondErr and cMessage must be present; otherwise nothing is inserted and false
            // is returned.
            if (!dict.CallParams.CallArguments.ContainsKey("cCondErr") || !dict.CallParams.CallArguments.ContainsKey("cMessage"))
            {
                return false;
            }

            string condition = dict.CallParams.CallArguments["cCondErr"].Value;
            string message = dict.CallParams.CallArguments["cMessage"].Value;

            // An empty condition skips the check and inserts the values directly.
            if (!Misc.IsStringEmpty(condition)) // Ошибки
            {
                var columnCoordinates = CommonUtils.GetCallAliases(control, arg.ColumnsFields);
                string[][] alias = CommonUtils.GetCallAliases(control, condition);

                bool valid = true;
                // Each condition coordinate is matched, case-insensitively, against the column
                // list from cColFields. Its index selects the dictionary value at the same
                // position. For example, columns "T.A,T.B" and condition "T.B" give index 1, so
                // the current T.B is compared with dict.Values[1].
                foreach (var item in alias)
                {
                    int found = -1;
                    for (int i = 0; i < columnCoordinates.Length; i++)
                    {
                        if (item.Length != columnCoordinates[i].Length)
                        {
                            continue;
                        }

                        bool equals = true;
                        for (int j = 0; j < item.Length; j++)
                        {
                            if (!item[j].Equals(columnCoordinates[i][j], StringComparison.InvariantCultureIgnoreCase))
                            {
                                equals = false;
                                break;
                            }
                        }

                        if (equals)
                        {
                            found = i;
                            break;
                        }
                    }

                    if (found <= -1)
                    {
                        continue;
                    }

                    // An empty document value cannot conflict, so it is skipped. If the document
                    // has a value, an empty or different dictionary value (compared as strings)
                    // fails the check.
                    object current = control.DocumentControls.Document.GetCurrentValue(item[0], item[1]);
                    if (Misc.IsStringEmpty(current))
                    {
                        continue;
                    }

                    object dictionaryValue = dict.Values[found];
                    if (Misc.IsStringEmpty(dictionaryValue))
                    {
                        valid = false;
                        break;
                    }

                    if (!current.ToString().Equals(dictionaryValue.ToString()))
                    {
                        valid = false;
                        break;
                    }
                }

                // On a conflict the user sees cMessage and nothing is written to the document.
                if (!valid)
                {
                    MessageBox.Show(message, "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            return InsertSelectedValues(control, dict, arg);
        }

        /// <summary>
        /// Вызывает справочник и обрабатывает возвращённые значения
        /// </summary>
        private bool CallDict(IControl control, DictionaryCallParametres arg, DictionaryInitHandler initHandler, SelectedProcessHandler selectedHandler)
        {
            // A code in braces is resolved from data. "{F}" reads field F from the grid for grid
            // controls, otherwise from the control's table, and a null result leaves the code
            // empty.
            if (arg.DictionaryCode != null && arg.DictionaryCode.StartsWith("{"))
            {
                object value;
                string code = arg.DictionaryCode.Trim('{', '}');

                if (control is WGrid || control is WGridColumn)
                {
                    string objcode = control is WGrid ? control.ObjCode : (control as WGridColumn).Grid.ObjCode;
                    value = control.DocumentControls.GetValueFromGrid(objcode, code);
                }
                else
                {
                    value = control.DocumentControls.Document.Data.GetValueAsObject(code, control.Alias);
                }

                arg.DictionaryCode = value == null ? null : value.ToString();
            }

            // Also catches a braced code that resolved to null or empty.
            if (Misc.IsStringEmpty(arg.DictionaryCode))
            {
                ClientLogger.Error("Код справочника не может быть пустым");
                return false;
            }

            // Loading the dictionary is the first step that can fail; a failed load returns false
            // before any handler runs.
            var dict = new Dictionary(control, arg);
            if (!dict.GetDictionaryWithProgress())
            {
                return false;
            }

            // A cache left on the control by an earlier call, or built by GetDictBk, is passed
            // into the dictionary.
            if (control.CachedValue != null)
            {
                dict.CachedValue = control.CachedValue;
            }

            dict.MarkerEnabled = arg.MultiSelect;
            dict.Filtered = true;

            if (initHandler != null)
            {
                initHandler(control, dict, arg);
            }

            // Inside Valid, Prepare is tried first. When it succeeds, Show is never called,
            // because the && below short-circuits.
            bool callIsPrepared = false;
            if (m_prepareDictionary)
            {
                callIsPrepared = dict.Prepare();
            }

            // Processing goes on if the dictionary was prepared, if Show returned true, or if
            // Values were filled anyway. Only when all three fail does the call return false.
            if (!callIsPrepared && !dict.Show() && dict.Values == null)
            {
                return false;
            }

            // A supplied selection handler fully replaces the default insertion and decides the
            // result.
            if (selectedHandler != null)
            {
                return selectedHandler(control, dict, arg);
            }

            return InsertSelectedValues(control, dict, arg);
        }

        /// <summary>
        /// Вставляет возвращённые из справочмника значения
        /// </summary>
        private static bool InsertSelectedValues(IControl control, Dictionary calledDictionary, DictionaryCallParametres arg)
        {
            // The cache is copied back before the checks, so it is updated even when nothing is
            // inserted.
            control.CachedValue = calledDictionary.CachedValue;
            if (calledDictionary.Values == null || calledDictionary.Values.Length == 0)
            {
                ClientLogger.Error(string.Format("Невозможно заполнить контролы. Не заданы Values [{0}, {1}]", arg.DictionaryCode, arg.ReferenceDocCode));
                return false;
            }

            // Fields come from the comma-separated column list. A field with a dot is resolved to
            // the first coordinate GetCallAliases returns; a bare field is placed in the control's
            // own table. For example, "CODE, T.NAME" gives [control.Alias, "CODE"] and the pair
            // for "T.NAME".
            string[] fields = Misc.IsStringEmpty(arg.ColumnsFields) ? null : arg.ColumnsFields.Split(',');
            if (fields == null || fields.Length == 0)
            {
                ClientLogger.Error(string.Format("Невозможно заполнить контролы. Не заданы cColFields [{0}, {1}]", arg.DictionaryCode, arg.ReferenceDocCode));
                return false;
            }

            var coordinates = new string[fields.Length][];
            for (int i = 0; i < fields.Length; i++)
            {
                string field = fields[i].Trim();
                if (field.Contains("."))
                {
                    string[][] alias = CommonUtils.GetCallAliases(control, field);
                    coordinates[i] = alias == null ? null : alias[0];
                }
                else
                {
                    coordinates[i] = new[] { control.Alias, field };
                }
            }

            // Coordinate i receives Values[i] by position, so the dictionary must return at least
            // as many values as there are listed fields.
            for (int i = 0; i < coordinates.Length; i++)
            {
                string tableAlias = coordinates[i][0];
                string fieldName = coordinates[i][1];

                // With no control bound to the field, the value is written to the table. A control
                // whose FieldData is this field gets Text. A grid column writes through the table.
                // Any other bound control gets Value.
                var boundControl = control.DocumentControls.GetControl(tableAlias, fieldName);

                if (boundControl == null)
                {
                    if (!control.DocumentControls.SetValueToTable(tableAlias, fieldName, calledDictionary.Values[i]))
                    {
                        ClientLogger.Error(string.Format("Не найдены координаты {0}", fields[i]));
                    }
                }
                else if (boundControl.FieldData.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase))
                {
                    boundControl.Text = calledDictionary.Values[i];
                }
                else if (control is WGridColumn)
                {
                    if (!control.DocumentControls.SetValueToTable(tableAlias, fieldName, calledDictionary.Values[i]))
                    {
                        ClientLogger.Error(string.Format("Не удалось записать значение колонки {0}", fields[i]));
                    }
                }
                else
                {
                    boundControl.Value = calledDictionary.Values[i];
                }
            }

            return true;
        }

        /// <summary>
        /// Вызов справочника с фильтрацией по значению контрола
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <returns>Результат: true - выполнить обработку контрола, false - прекратить</returns>
        /// <remarks>
        /// Параметры:
        /// * cControl - контрол, атрибуты которого следует использовать в качестве условий фильтрации
        /// </remarks>
        private bool Valid(IControl control, IDictionary<string, ParamRecord> arguments)
        {
            // The filter value comes from the control named in cControl, or else from this
            // control. A missing source control is logged, and the call still goes on with a null
            // value.
            string value = null;

            if (arguments.ContainsKey("cControl"))
            {
                // Контрол, который содержит значение для использования фильтрации
                string sourceControl = arguments["cControl"].Value;
                if (control.DocumentControls[sourceControl] == null)
                {
                    ClientLogger.Error(string.Format("Невозможно получить значение фильтрации. Не найден контрол {0}", sourceControl));
                }
                else
                {
                    value = control.DocumentControls.GetControlValueByObjCode(sourceControl);
                }
            }
            else // Параметры в атрибутах данного контрола
            {
                value = control.DocumentControls.GetControlValueByObjCode(control.ObjCode);
            }

            // Re-enters this control's ControlDictMethod list. The "valid" record itself is
            // skipped by its Handled flag, and dictionary calls run in prepare mode.
            return ExecuteMacros(control, GetMacroKey(control, "ControlDictMethod"), value);
        }

        /// <summary>
        /// Вызов множественного справочника для BK
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <param name="value">Исходное значение контрола</param>
        /// <returns>Результат: true - выполнить обработку контрола, false - прекратить</returns>
        /// <remarks>
        /// Параметры:
        /// * cDict  - код справочника
        /// * cExp   - условие отбора справочника
        /// * cField - поле справочника
        /// * cCol   - колонка документа (имя привязки соотв. датасету)
        /// </remarks>
        private bool GetDictBk(IControl control, IDictionary<string, ParamRecord> arguments, string value)
        {
            // Builds the same defaults as PrepareGetDictArgs but reads other argument names.
            // cField is preferred over cDictFields, cCol over cColFields, and cExp over
            // cConditionCl. Here CallArguments, the mask and the "lt;" replacement are not set.
            var args = new DictionaryCallParametres();
            args.Doc = control.DocumentControls.Document as Document;
            args.DictionaryFields = control.DictionaryFieldsList;
            args.ColumnsFields = control.DictionaryColumnList;
            args.ReferenceDocCode = control.DocumentControls.Document.Schema.ObjectProperties.Code;
            args.FilterBk = true;

            if (arguments.ContainsKey("cDict"))
            {
                args.DictionaryCode = arguments["cDict"].Value;
            }

            if (!Misc.IsStringEmpty(value))
            {
                args.Value = value;
            }

            if (arguments.ContainsKey("cField")) // Поле справочника для всех финансов
            {
                args.DictionaryFields = arguments["cField"].Value;
            }
            else if (arguments.ContainsKey("cDictFields")) // Поле справочника для всех финансов
            {
                args.DictionaryFields = arguments["cDictFields"].Value;
            }
                
            if (arguments.ContainsKey("cCol") || arguments.ContainsKey("cColFields")) // Колонка, в которую выполняется вставка
            {
                if (arguments.ContainsKey("cCol"))
                {
                    args.ColumnsFields = arguments["cCol"].Value;
                }
                else
                {
                    args.ColumnsFields = arguments["cColFields"].Value;
                }

                // Строки соответствуют, т.е. поле cColFields[0] в документе соответствует коду cDictFields[0] в справочнике.
                string[] columnFields = args.ColumnsFields.Split(',');
                string[] dictionaryFields = args.DictionaryFields.Split(',');

                // Если поле доступно, то запоминаем в CachedValue для дальнейшего отображения при возвращении из справочника.
                control.CachedValue = new StringDictionary();

                for (int i = 0; i < columnFields.Length; i++)
                {
                    // По индексу извлекается значение из документа
                    object tableValue = control.DocumentControls.Document.GetCurrentValue(control.Alias, columnFields[i].Trim());
                    // The dictionary field list must have at least as many entries as the column
                    // list, since both are indexed by i.
                    string key = dictionaryFields[i].Trim();

                    if (!Misc.IsStringEmpty(tableValue) && !control.CachedValue.ContainsKey(key))
                    {
                        control.CachedValue.Add(key, tableValue.ToString());
                    }
                }
            }

            if (arguments.ContainsKey("cExp"))
            {
                args.ConditionClient = arguments["cExp"];
            }
            else if (arguments.ContainsKey("cConditionCl"))
            {
                args.ConditionClient = arguments["cConditionCl"];
            }

            // Для БК делаем видимой вторую вкладку со значениями из документа
            args.ShowAdditionalTab = true;
            // Делаем возможным множественный выбор из справочника
            args.MultiSelect = true;
            return CallDict(control, args, null, DictBkSelectedHandler);
        }

        /// <summary>
        /// Обработка возвращённых из справочника множественных значений
        /// </summary>
        private static bool DictBkSelectedHandler(IControl control, Dictionary dict, DictionaryCallParametres arg)
        {
            // No chosen values means nothing is written and false is returned.
            if (dict.Values == null || dict.Values.Length == 0)
            {
                return false;
            }

            // Here the first element of each coordinate is used as a column name of the control's
            // own table, not as a table alias.
            string[][] alias = CommonUtils.GetCallAliases(control, arg.ColumnsFields);
            if (alias.Length == 0)
            {
                return false;
            }

            string dataAlias = control.Alias;
            if (!control.DocumentControls.Document.Data.Values.Tables.Contains(dataAlias))
            {
                ClientLogger.Error(string.Format("Таблица {0} не найдена в документе", dataAlias));
                return false;
            }

            // The first chosen row goes into the current row of the control's table through
            // SetValueToTable, position by position.
            for (int i = 0; i < alias.Length; i++)
            {
                control.DocumentControls.SetValueToTable(dataAlias, alias[i][0], dict.Values[i]);
            }

            DataTable table = control.DocumentControls.Document.Data.Values.Tables[dataAlias];
            if (dict.MultiValues.Length > 1)
            {
                // Чтобы можно было копировать строки из документа для клавиш копирования (Ins, * и т.д.)
                table.AcceptChanges();
            }

            string rowsToCopy = "";
            DataRowView currentRow = null;
            // Only a grid column provides a copy method and an active row; for other controls new
            // rows start blank.
            if (control is WGridColumn)
            {
                WGrid grid = (control as WGridColumn).Grid;
                rowsToCopy = grid.CopyMethod;
                currentRow = grid.GetActiveRow().ListObject as DataRowView;
            }

            // Rows after the first are appended as new rows. With three chosen rows, the current
            // row is filled and two rows are added. When a copy method is set, the active row's
            // fields are copied in first and the chosen values then overwrite them.
            for (int i = 1; i < dict.MultiValues.Length; i++)
            {
                DataRow newRow = table.NewRow();
                if (!Misc.IsStringEmpty(rowsToCopy))
                {
                    Utils.CopyRow(rowsToCopy, currentRow.Row, newRow);
                }
                for (int j = 0; j < alias.Length; j++)
                {
                    if (Misc.IsStringEmpty(dict.MultiValues[i][j]))
                    {
                        newRow[alias[j][0]] = DBNull.Value;
                    }
                    else
                    {
                        newRow[alias[j][0]] = dict.MultiValues[i][j];
                    }
                }

                table.Rows.Add(newRow);
            }

            // Every change is accepted, so the added rows count as unchanged.
            table.AcceptChanges();

            return true;
        }

        /// <summary>
        /// Экранирует строку для подстановки в строковый литерал SQL
        /// </summary>
        private static string SqlQuote(string value)
        {
            // Doubles single quotes so the text stays inside one SQL string literal: "a'b" becomes
            // "a''b". Null becomes an empty string.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// Возвращает числовое значение для подстановки в SQL либо NULL
        /// </summary>
        private static string ToSqlNumber(object value)
        {
            // Both the conversion and the parse use invariant culture. "12.5" gives "12.5" and
            // "1e3" gives "1000", while null, "" or "12,5" give "NULL". The output is therefore
            // only digits, a sign or a dot.
            decimal number;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return "NULL";
            }
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Подстановка значения счета РБС
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <remarks>
        /// Параметры:
        /// * cDictFields - перечень полей, значения которых выбираются из результата метода БД (через запятую)
        /// * cColFields  - перечень координат (колонок), в которые будут писаться выбранные данные
        /// * cParams     - перечень параметров, используемых для заполнения вызова
        /// </remarks>
        private static bool SetRbsAccount(IControl control, IDictionary<string, ParamRecord> arguments)
        {
            try
            {
                // Получаем перечень полей функции
                string[] dictFields = null;
                // Field names are trimmed. The field list and the coordinate list must have the
                // same length, since entry i of one maps to entry i of the other.
                if (arguments.ContainsKey("cDictFields"))
                {
                    dictFields = arguments["cDictFields"].Value.Split(',');
                    for (int i = 0; i < dictFields.Length; i++)
                    {
                        dictFields[i] = dictFields[i].Trim();
                    }
                }

                // Получаем перечень колонок, в которые будут вставлены значения
                string[][] colFields = null;
                if (arguments.ContainsKey("cColFields"))
                {
                    colFields = CommonUtils.GetCallAliases(control, arguments["cColFields"].Value);
                }

                if ((dictFields == null) || (colFields == null) || (dictFields.Length != colFields.Length))
                {
                    ClientLogger.Error("Неверные параметры вызова SetRbsAccount");
                    return false;
                }

                // Параметры вызова
                string[][] call = null;
                object[] callParams = null;
                // The current value of each cParams coordinate is read. Only the first two are
                // used, each sent as a number or as NULL.
                if (arguments.ContainsKey("cParams"))
                {
                    call = CommonUtils.GetCallAliases(control, arguments["cParams"].Value);
                    callParams = new object[call.Length];
                    for (int i = 0; i < call.Length; i++)
                    {
                        callParams[i] = control.DocumentControls.Document.GetCurrentValue(call[i][0], call[i][1]);
                    }
                }

                var param1 = (callParams == null || callParams.Length < 1) ? "NULL" : ToSqlNumber(callParams[0]);
                var param2 = (callParams == null || callParams.Length < 2) ? "NULL" : ToSqlNumber(callParams[1]);

                // With parameters 10 and empty and document code C, the SQL is "select * from
                // dbo.getRBSaccount(10, NULL, 'C')".
                var sql = string.Format(
                    "select * from dbo.getRBSaccount({0}, {1}, '{2}')",
                    param1,
                    param2,
                    SqlQuote(control.DocumentControls.Document.Schema.ObjectProperties.Code));

                ServerResult sResult = CommonUtils.GetDataSet(SmartClientSettings.ConnectionString, sql);
                if (!sResult.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка вычисления SetRbsAccount. {0}", sResult.LogMessage));
                    return false;
                }

                var result = ((ServerQueryResult)sResult).Data as DataSet;
                // An empty result counts as success and leaves the document unchanged.
                if (result.Tables[0].Rows.Count == 0)
                {
                    return true;
                }
                
                // Only the first returned row is used. The same three-way write as
                // InsertSelectedValues applies, except there is no separate grid-column branch.
                for (int i = 0; i < dictFields.Length; i++)
                {
                    // Для динамических контролов
                    var boundControl = control.DocumentControls.GetControl(colFields[i][0], colFields[i][1]) as ControlTemplate;
                    // The cast means a bound control that is not a ControlTemplate is treated as
                    // absent, and its value is written straight to the table.
                    if (boundControl == null)
                    {
                        control.DocumentControls.SetValueToTable(colFields[i][0], colFields[i][1], result.Tables[0].Rows[0][dictFields[i]]);
                    }
                    else if (boundControl.FieldData.Equals(colFields[i][1], StringComparison.InvariantCultureIgnoreCase))
                    {
                        boundControl.Text = result.Tables[0].Rows[0][dictFields[i]].ToString();
                    }
                    else
                    {
                        boundControl.Value = result.Tables[0].Rows[0][dictFields[i]];
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a missing result column, is logged and returns false
                // instead of propagating.
                ClientLogger.Error("Ошибка SetRbsAccount. ", e);
                return false;
            }
        }

        /// <summary>
        /// Получение связанных данных в БК 
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>
        /// <param name="value">Исходное значение контрола</param>
        /// <returns>Результат: true - выполнить обработку контрола, false - прекратить</returns>
        /// <remarks>
        /// Параметры:
        /// * cRelDict - полный код БК для определения параметров (ПОЛЯ OBJECT.DOC_DICTIONARY и DOC_COL)
        /// </remarks>
        private bool GetDictRelBK(IControl control, IDictionary<string, ParamRecord> arguments, string value)
        {
            // The "field" argument is preferred, with "cRelDict" as the fallback. Its first
            // coordinate holds the type value that chooses the dictionary below.
            string key = "field"; // Совр параметр
            if (!arguments.ContainsKey(key))
            {
                if (!arguments.ContainsKey("cRelDict")) // Старый вариант параметра
                {
                    ClientLogger.Error("Не найден аргумент field вызова GetDictRelBK");
                    return false;
                }

                key = "cRelDict";
            }

            // Получаем значение типа справочника
            string[][] typeCoordinates = CommonUtils.GetCallAliases(control, arguments[key].Value);
            // An empty type means there is nothing to look up, which counts as success.
            var currentValue = control.DocumentControls.Document.GetCurrentValue(typeCoordinates[0][0], typeCoordinates[0][1]);
            if (Misc.IsStringEmpty(currentValue))
            {
                return true;
            }

            string[] dictFields = new string[0];
            string[] colFields = new string[0];

            string dictFieldsString = "";
            string colFieldsString = "";

            // Both lists are split on ';'. Segment 0 applies to type 1, segment 1 to type 2 and
            // segment 2 to type 3: "A,B;C;D" gives "A,B" for type 1 and "D" for type 3. A type
            // without its own segment falls back to the built-in lists.
            if (arguments.ContainsKey("cDictFields") && arguments.ContainsKey("cColFields"))
            {
                dictFieldsString = arguments["cDictFields"].Value;
                colFieldsString = arguments["cColFields"].Value;

                if (!Misc.IsStringEmpty(dictFieldsString) && !Misc.IsStringEmpty(colFieldsString))
                {
                    dictFields = dictFieldsString.Split(';');
                    colFields = colFieldsString.Split(';');
                }
            }

            bool useSingleBk = false;

            ParamRecord filterExpression = null;

            string dictCode;
            string columnsFields;
            string dictFieldsValues;

            // The trimmed type must be exactly "1", "2" or "3"; any other value returns false.
            switch (currentValue.ToString().Trim())
            {
                case "1":
                    {
                        // Установка БК со связкой
                        useSingleBk = true;
                        dictCode = "DICTIONARY_BK_WEB";

                        if ((dictFields.Length > 0) && (colFields.Length > 0))
                        {
                            columnsFields = colFields[0];
                            dictFieldsValues = dictFields[0];
                        }
                        else
                        {
                            columnsFields = "DEP,DIV,TGT,EXP,ITEM,ADD_BK,BK_CODE,BK_LINK";
                            dictFieldsValues = "DEP,DIV,TGT,EXP,ITEM,ADD_BK,CITEM,ITEM";
                        }

                        // Only type 1 gets a built-in filter record, with value "ACCOUNT = {1}"
                        // and Rel "1.ACCOUNT".
                        filterExpression = new ParamRecord("string", "ACCOUNT = {1}");
                        filterExpression.Rel = "1.ACCOUNT";
                        break;
                    }

                case "2":
                    {
                        dictCode = "DICTIONARY_KBK_INC";

                        if ((dictFields.Length > 1) && (colFields.Length > 1))
                        {
                            columnsFields = colFields[1];
                            dictFieldsValues = dictFields[1];
                        }
                        else
                        {
                            columnsFields = "INC,BK_CODE,BK_LINK";
                            dictFieldsValues = "LINK,CODE,LINK";
                        }
                        break;
                    }

                case "3":
                    {
                        dictCode = "DICTIONARY_KBK_SOUR";

                        if ((dictFields.Length > 2) && (colFields.Length > 2))
                        {
                            columnsFields = colFields[2];
                            dictFieldsValues = dictFields[2];
                        }
                        else
                        {
                            columnsFields = "SRC,BK_CODE,BK_LINK";
                            dictFieldsValues = "LINK,CODE,LINK";
                        }
                        break;
                    }

                default:
                    return false;
            }

            // Настраиваем параметры справочника
            if (!arguments.ContainsKey("cDict"))
            {
                // These writes go into the parsed macro's own argument dictionary, so the chosen
                // dictionary code stays there for later calls.
                arguments.Add("cDict", null);
            }
            arguments["cDict"] = new ParamRecord("string", dictCode);

            // Type 1 uses the BK multi-select path. cExp is added only if absent, so on later
            // calls the stored one is reused, and cConditionCl replaces it when present.
            if (useSingleBk) // Множественный вызов БК
            {
                if (!arguments.ContainsKey("cExp"))
                {
                    arguments.Add("cExp", filterExpression);
                }
                if (arguments.ContainsKey("cConditionCl")) // Если есть доп условие
                {
                    arguments["cExp"] = arguments["cConditionCl"];
                }
                
                if (!arguments.ContainsKey("cField"))
                {
                    arguments.Add("cField", null);
                }
                if (!arguments.ContainsKey("cCol"))
                {
                    arguments.Add("cCol", null);
                }
                // cField and cCol are read by GetDictBk ahead of cDictFields and cColFields, so
                // the type-specific lists take effect without overwriting those two.
                arguments["cField"] = new ParamRecord("string", dictFieldsValues);
                arguments["cCol"] = new ParamRecord("string", columnsFields);

                var dictBkResult = GetDictBk(control, arguments, value);

                // The macro's lists are put back only when both were given. Otherwise they stay as
                // they were.
                if (!Misc.IsStringEmpty(dictFieldsString) && !Misc.IsStringEmpty(colFieldsString))
                {
                    // Восстанавливаем существующие значения: было обнаружено, что отсутствует перенос
                    // значений между функциями при их множественном вызове в макросах. И данное контрол значение
                    // не ведёт себя как переменное - фиксировалось начальное значение при вызове данной функции.
                    arguments["cDictFields"] = new ParamRecord("string", dictFieldsString);
                    arguments["cColFields"] = new ParamRecord("string", colFieldsString);
                }

                return dictBkResult;
            }

            if (!arguments.ContainsKey("cConditionCl") && filterExpression != null)
            {
                arguments.Add("cConditionCl", filterExpression);
            }
            if (!arguments.ContainsKey("cDictFields"))
            {
                arguments.Add("cDictFields", null);
            }
            if (!arguments.ContainsKey("cColFields"))
            {
                arguments.Add("cColFields", null);
            }

            // Clearing the cache keeps a value cached by an earlier call from being passed into
            // this dictionary.
            control.CachedValue = null;
            arguments["cDictFields"] = new ParamRecord("string", dictFieldsValues);
            arguments["cColFields"] = new ParamRecord("string", columnsFields);
            // Types 2 and 3 use the single dictionary call with BK filtering turned on.
            bool dictResult = GetDict(control, arguments, value, true);
            // Восстанавливаем существующие значения: было обнаружено, что отсутствует перенос
            // значений между функциями при их множественном вызове в макросах. И данное контрол значение
            // не ведёт себя как переменное - фиксировалось начальное значение при вызове данной функции.
            // The stored lists are always put back (empty when the macro had none of its own), so
            // this type's defaults are not taken for the macro's own lists on the next call.
            arguments["cDictFields"] = new ParamRecord("string", dictFieldsString);
            arguments["cColFields"] = new ParamRecord("string", colFieldsString);
            return dictResult;
        }

        /// <summary>
        /// Очищает поле / поля грида
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>        
        /// <remarks>
        /// Параметры:
        /// * cColFields - перечень полей, которые необходимо очистить
        /// </remarks>
        private static bool SetFieldsToEmpty(IControl control, IDictionary<string, ParamRecord> arguments)
        {
            // Works only for a grid column that has a cColFields argument. Without an active row
            // nothing is cleared and false is returned.
            if (!arguments.ContainsKey("cColFields") || !(control is WGridColumn))
            {
                ClientLogger.Error("Не найден аргумент вызова SetFieldsToEmpty");
                return false;
            }
            UltraGridRow activeRow = (control as WGridColumn).Grid.GetActiveRow();
            if (null == activeRow)
            {
                return false;
            }

            // Names are trimmed and each existing cell is set to DBNull: "A, B" clears cells A and
            // B. Names missing from the row are silently skipped.
            string[] cols = arguments["cColFields"].Value.Split(',');
            string field;
            foreach (string col in cols)
            {
                field = col.Trim();
                if (activeRow.Cells.IndexOf(field) > -1)
                {
                    activeRow.Cells[field].Value = DBNull.Value;
                }
            }
            return true;
        }       

        /// <summary>
        /// Перепривязка данных по параметрам грида, что необходимо для доп информации
        /// </summary>
        /// <param name="control">Контрол, вызвавший функцию</param>
        /// <param name="arguments">Параметры</param>        
        /// <remarks>
        /// Параметры:
        /// * dsNum - привязка 
        /// * cMode - код режима грида
        /// * cParam1 - первый параметр
        /// * cParam2 - второй параметр
        /// * cCondRefresh - какие колонки должны быть перепривязаны
        /// </remarks>
        private static bool BindDS(IControl control, IDictionary<string, ParamRecord> arguments)
        {
            try
            {
                // Both the table index and the mode code are required; without them nothing is
                // run.
                if (!arguments.ContainsKey("dsNum") || !arguments.ContainsKey("cMode"))
                {
                    return false;
                }

                string dsId = arguments["dsNum"].Value;

                string modeCode = arguments["cMode"].Value;

                string param1 = "";
                string param2 = "";

                if (arguments.ContainsKey("cParam1"))
                {
                    param1 = arguments["cParam1"].Value;
                }

                string param2Template = "";
                if (arguments.ContainsKey("cParam2"))
                {
                    // A cParam2 containing "{" is a template: its escaped quotes are turned into
                    // plain quotes, and Rel supplies the coordinate of the value. Otherwise Value
                    // itself is that coordinate or a literal.
                    if (arguments["cParam2"].Value.Contains("{"))
                    {
                        param2Template = arguments["cParam2"].Value.Replace(@"\'", @"'");
                        param2 = arguments["cParam2"].Rel;
                    }
                    else
                    {
                        param2 = arguments["cParam2"].Value;
                    }
                }
              
                string condRefresh = "";
                if (arguments.ContainsKey("cCondRefresh"))
                {
                    condRefresh = arguments["cCondRefresh"].Value;
                }

                // Both parameters go to GetCallAliases together. Item 0 comes from cParam1 and
                // item 1 from cParam2; an item with more than one part is read from the document,
                // otherwise the text is kept as written.
                var coordinates = CommonUtils.GetCallAliases(control, param1 + "," + param2);

                if (coordinates[0].Length > 1)
                {
                    object val = control.DocumentControls.Document.GetCurrentValue(coordinates[0][0], coordinates[0][1]);
                    // The first parameter is sent as a number. A non-numeric or empty value
                    // becomes NULL.
                    param1 = Misc.IsStringEmpty(val) ? "" : ToSqlNumber(val);
                }

                // An empty first parameter is sent as NULL.
                if (Misc.IsStringEmpty(param1))
                {
                    // An empty first parameter is sent as NULL.
                    param1 = "NULL";
                }

                // The second value is quote-escaped. Without a template it is wrapped in quotes,
                // so "ab" gives "'ab'".
                if (coordinates[1].Length > 1)
                {
                    object val = control.DocumentControls.Document.GetCurrentValue(coordinates[1][0], coordinates[1][1]);
                    param2 = Misc.IsStringEmpty(val) ? "" : SqlQuote(val.ToString());
                    if (Misc.IsStringEmpty(param2Template) && !Misc.IsStringEmpty(param2))
                    {
                        param2 = string.Format("'{0}'", param2);
                    }
                }

                // "{1}" in the template takes the escaped value: template "'%{1}%'" with "ab"
                // gives "'%ab%'".
                if (!Misc.IsStringEmpty(param2Template))
                {
                    param2 = param2Template.Replace("{1}", param2);
                }

                // An empty second parameter is sent as an empty string literal rather than NULL.
                if (Misc.IsStringEmpty(param2))
                {
                    param2 = "''";
                }

                // For example, document code C, mode M, 5 and 'ab' give "exec
                // EXECUTE_SERVICE_DOC_MODES @cDocCode = 'C', @cModeCode ='M', @nValue = 5, @cValue
                // = 'ab'".
                string sql = string.Format(@"exec EXECUTE_SERVICE_DOC_MODES @cDocCode = '{0}', @cModeCode ='{1}', @nValue = {2}, @cValue = {3}", 
                    SqlQuote(control.DocumentControls.Document.Schema.ObjectProperties.Code), SqlQuote(modeCode), param1,param2);

                ServerResult sResult = CommonUtils.GetDataSet(SmartClientSettings.ConnectionString, sql);
                if (!sResult.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка выполнения BindDS на сервере. {0}", sResult.LogMessage));
                    return false;
                }

                var resultTable = (((ServerQueryResult)sResult).Data as DataSet).Tables[0];

                // dsNum is a position in the document's table collection. A non-numeric value
                // throws, is logged below, and gives false.
                int tableIndex = int.Parse(dsId);
                
                DataTable table = control.DocumentControls.Document.Data.Values.Tables[tableIndex];

                // Without refresh columns the table is replaced. One blank row is added per result
                // row, then every column present in both tables is copied row by row: three result
                // rows give three rows.
                if (Misc.IsStringEmpty(condRefresh))
                {
                    table.Rows.Clear();
                    for (int i = 0; i < resultTable.Rows.Count; i++)
                    {
                        table.Rows.Add(table.NewRow());
                    }

                    foreach (DataColumn dsColumn in table.Columns)
                    {
                        if (resultTable.Columns.Contains(dsColumn.ColumnName))
                        {
                            for (int i = 0; i < table.Rows.Count; i++)
                            {
                                table.Rows[i][dsColumn.ColumnName] = resultTable.Rows[i][dsColumn.ColumnName]; 
                            }
                        }
                    }

                    return true;
                }

                // With refresh columns, existing rows are kept and each one is matched against the
                // result by the listed column values.
                var conditionColumns = condRefresh.Split(',');

                // The rows are walked over a copy, since rows without a match are added to the table.
                foreach (DataRow row in table.Select())
                {
                    string conditional = "";
                                                            
                    foreach (string c in conditionColumns)
                    {
                        // Empty or DBNull values match with IS NULL; other values are compared as
                        // quoted, escaped text.
                        string comparison = "IS NULL";

                        if (!Misc.IsStringEmpty(row[c]) && row[c]!= DBNull.Value)
                        {
                            comparison = string.Format(" = '{0}'", SqlQuote(row[c].ToString()));
                        }

                        // Each condition column adds a clause, for example "A  = 'x' AND " or "B IS
                        // NULL AND ".
                        conditional += string.Format("{0} {1} AND ", c, comparison);
                    }

                    // The last five characters, " AND ", are removed. For example, "A  = 'x' AND B
                    // IS NULL AND " becomes "A  = 'x' AND B IS NULL".
                    conditional = conditional.Substring(0, conditional.Length - 5);
                    // DataTable.Select takes the condition text as a filter expression over the
                    // server result.
                    var selectedRows = resultTable.Select(conditional);

                    // Result rows that match get the condition values written into them. A row
                    // with no match in the result is appended to the document table with only the
                    // condition columns filled.
                    if (selectedRows.Length > 0)
                    {
                        foreach(var selectedRow in selectedRows)
                        {
                            foreach (string c in conditionColumns)
                            {
                                selectedRow[c] = row[c];   
                            }
                        }
                    }
                    else
                    {                     
                        var newRow = table.NewRow();

                        foreach (string c in conditionColumns)
                        {
                            newRow[c] = row[c];
                        }

                        table.Rows.Add(newRow);
                    }                    
                }

                // All added and changed rows are accepted so they count as unchanged.
                table.AcceptChanges();

                return true;
            }
            catch (Exception e)
            {
                // Any failure, whether SQL, index or column lookup, is logged and returns false.
                ClientLogger.Error("Ошибка функции BindDS. ", e);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Шаблон метода подгтовки справочника к вызову
        /// </summary>
        private delegate void DictionaryInitHandler(IControl control, Dictionary dict, DictionaryCallParametres arg);

        /// <summary>
        /// Шаблон метода обработки возвращённых из справочника значений
        /// </summary>
        private delegate bool SelectedProcessHandler(IControl control, Dictionary dict, DictionaryCallParametres arg);
    }
}
