/*
 * Evaluates a simple formula attached to a form control. The calculation string is split on a
 * single operator into operands: quoted operands stay literal, and each other operand is parsed
 * once into a kind, field and alias triple and cached. Parsing binds operands to matching form
 * controls and subscribes to their Changed events, or to a grid's Changed event, so a later change
 * runs ControlChangedHandler and then the virtual Evaluate. EvaluateParameter turns a cached
 * operand back into current text from a control, a grid row or a column sum. CountRospisRest
 * writes a computed remainder into matching grid rows.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text.RegularExpressions;
    using Infragistics.Win.UltraWinGrid;
    using VALSANO.Web.SmartBudget.KSBase;
    using VALSANO.Web.SmartBudget.Interfaces;
    using VALSANO.Web.SmartBudget.KSPrimary;

    public class AutoCalculationBase
    {
        #region Variables
        /// <summary>
        /// Operand kind that EvaluateParameter routes to CountRospisRest.
        /// </summary>
        protected const string ROSPIS_FUNC = "evalRospis";

        /// <summary>
        /// The single operator the calculation string is split on, or empty when the string is one
        /// operand; set by ParseCalculationString.
        /// </summary>
        protected string m_operation = "";
        protected readonly string m_calculationString = "";
        /// <summary>
        /// Parsed form of each distinct unquoted operand, keyed by its trimmed text: element 0 is
        /// the function kind, 1 the field and 2 the table alias, which is empty when there is none.
        /// </summary>
        protected Dictionary<string, string[]> m_cachedExpressions = new Dictionary<string, string[]>();
        /// <summary>
        /// Controls bound to operands during parsing, keyed like m_cachedExpressions; an operand
        /// found here is read through its control's Text.
        /// </summary>
        protected Dictionary<string, IControl> m_cachedControls = new Dictionary<string, IControl>();
        /// <summary>
        /// Operands in source order with repeats kept and quotes stripped from literals; for
        /// example "a + 'b' + a" gives a, b, a.
        /// </summary>
        protected List<string> m_formula = new List<string>();

        protected string m_lastCalculated = "";
        protected bool m_enabled = true;

        /// <summary>
        /// Set while CountRospisRest writes result cells, so a call that arrives during those
        /// writes returns early.
        /// </summary>
        protected bool m_resultEvaluating;

        protected Document m_document;
        protected readonly ControlTemplate m_control;
        #endregion

        #region Properties
        public ControlTemplate Control { get { return m_control; } }
        public string LastCalculated { get { return m_lastCalculated; } }
        public bool Enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }
        #endregion

        #region Function

        /// <summary>
        /// Rejects an empty calculation string and parses it at once, so bindings and event
        /// subscriptions exist as soon as the object does. doc and control are assigned before
        /// parsing because parsing reads control.DocumentControls and doc.Data.Relations.
        /// </summary>
        public AutoCalculationBase(Document doc, ControlTemplate control, string calculationString)
        {
            if (Misc.IsStringEmpty(calculationString))
            {
                throw new ArgumentNullException("calculationString", "Передана не инициализированная строка автовычислений");
            }
            this.m_document = doc;
            this.m_control = control;
            this.m_calculationString = calculationString;
            ParseCalculationString();
        }

        protected void ParseCalculationString()
        {
            // Only one operator is kept: '+' is checked after '*', so a string holding both is
            // split on '+' alone; for example "a*b + c" yields the operands "a*b" and " c".
            if (m_calculationString.Contains("*"))
            {
                m_operation = "*";
            }
            if (m_calculationString.Contains("+"))
            {
                m_operation = "+";
            }
            string[] operands;
            if (Misc.IsStringEmpty(m_operation))
            {
                // With no operator, the whole string is one operand.
                operands = new[] {m_calculationString};
            }
            else
            {
                operands = m_calculationString.Split(m_operation.ToCharArray());
            }
            bool gridSuscribed = false;
            foreach (string item in operands)
            {
                // An operand wrapped in single quotes is a literal and gets no cache entry, which
                // is what later makes IsConstant return it unchanged.
                if (item.Trim().StartsWith("'") && item.Trim().EndsWith("'"))
                {
                    m_formula.Add(item.Trim().Trim('\''));
                }
                else
                {
                    string formulaNode = item.Trim();

                    m_formula.Add(formulaNode);
                    // An operand that appears again is evaluated from its first parse.
                    if (m_cachedExpressions.ContainsKey(formulaNode))
                    {
                        continue;
                    }
                    bool handled;
                    // Skipping repeats also matters here, because ParseEvaluationParametr adds to
                    // m_cachedControls and Add throws on a second identical key.
                    var parsedData = ParseEvaluationParametr(formulaNode, out handled);
                    m_cachedExpressions.Add(formulaNode, parsedData);

                    // An operand bound to a control is already covered by that control's Changed
                    // event, so only an unbound operand falls back to a grid subscription. With no
                    // alias, the column's own grid is watched; otherwise each document grid whose
                    // alias matches ignoring case is watched, and gridSuscribed then stops grid
                    // subscriptions for later operands.
                    if (!gridSuscribed && !handled)
                    {
                        if (Misc.IsStringEmpty(parsedData[2]))
                        {
                            if (m_control is WGridColumn)
                            {
                                (m_control as WGridColumn).Grid.Changed += GridChangingHandler;
                            }
                        }
                        else
                        {
                            foreach (WGrid grid in m_control.DocumentControls.DocumentGridsList)
                            {
                                if (grid.Alias.Equals(parsedData[2], StringComparison.InvariantCultureIgnoreCase))
                                {
                                    gridSuscribed = true;
                                    grid.Changed += GridChangingHandler;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a grid's Changed event to ControlChangedHandler; sender and arguments are dropped
        /// because that handler only calls Evaluate.
        /// </summary>
        private void GridChangingHandler(IControl sender, ControlHandlerArgs e)
        {
            ControlChangedHandler(null, null);
        }

        /// <summary>
        /// Returns the first document control whose FieldData or FieldKey equals field ignoring
        /// case, or null. When funcType is "column", grid columns are passed over, so a plain form
        /// control with that field is chosen.
        /// </summary>
        protected ControlTemplate GetControl(string funcType, string alias, string field)
        {
            foreach (ControlTemplate template in m_control.DocumentControls)
            {
                if (template.FieldData.Equals(field, StringComparison.InvariantCultureIgnoreCase) ||
                    template.FieldKey.Equals(field, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (funcType != "column" || !(template is WGridColumn))
                    {
                        return template;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a field to text. A control matched by FieldKey gives its grid value (for a grid
        /// column, through its grid's ObjCode) or its Value; a control matched by FieldData gives
        /// its Text; with no control, the document data is read by field and alias. A missing or
        /// null value gives an empty string.
        /// </summary>
        protected string GetEvalValue(string funcType, string alias, string field)
        {
            // An empty kind lets grid columns match as well.
            ControlTemplate control = GetControl("", alias, field);
            string value = "";
            if (control != null)
            {
                if (control.FieldKey.Equals(field, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (control is WGridColumn)
                    {
                        var objCode = (control as WGridColumn).Grid.ObjCode;
                        value = control.DocumentControls.GetValueFromGrid(objCode, control.FieldKey);

                    }
                    else if (control.Value != null)
                    {
                        value = control.Value.ToString();
                    }
                }
                else //по полю FieldData
                {
                    value = control.Text;
                }
            }
            else
            {
                var dataValue = m_control.DocumentControls.Document.Data.GetValueAsObject(field, alias);
                if (dataValue != null)
                {
                    value = dataValue.ToString();
                }
            }
            return value;
        }

        
        /// <summary>
        /// Turns one operand into a kind, field and alias triple. For example, "column('T.f')"
        /// first gives {"column", "T.f", ""} and after the dotted-path step {"column", "f", "T"}; a
        /// bare "amount" gives {"gridrow", "amount", ""}. handled is set only when a control was
        /// found and subscribed.
        /// </summary>
        protected virtual string[] ParseEvaluationParametr(string parametr, out bool handled)
        {
            handled = false;
            if (Misc.IsStringEmpty(parametr))
            {
                // An empty operand returns null, and handled stays false.
                return null;
            }
            var regEval = new Regex("^(\\w+)\\((.*)\\)$");
            string[] evalOperationData;
            if (regEval.IsMatch(parametr))
            {
                var evalOperationMatches = regEval.Match(parametr);
                string funcName = evalOperationMatches.Groups[1].Value.ToLower();
                // The appended comma guarantees at least two pieces, so funcParameters[1] exists
                // even for a single argument; for example "x('a')" splits into "'a'" and "".
                string[] funcParameters = (evalOperationMatches.Groups[2].Value + ",").Split(',');
                char[] charTrim = new char[] { '\'' };
                for (int i = 0; i < funcParameters.Length; i++)
                {
                    if (!Misc.IsStringEmpty(funcParameters[i]))
                    {
                        funcParameters[i] = funcParameters[i].Trim().Trim(charTrim);
                    }
                }
                evalOperationData = new[] { funcName, funcParameters[0], funcParameters[1] };
            }
            else
            {
                evalOperationData = new[] { "gridrow", parametr, "" };
            }
            // The field text is first tried as a control name; a hit takes that control's alias
            // and subscribes to it.
            IControl currentControl = m_control.DocumentControls[evalOperationData[1]];

            //ищем контрол по имени изолированно расположенный в форме
            if (currentControl != null)
            {
                m_cachedControls.Add(parametr, currentControl);
                evalOperationData[2] = currentControl.Alias;
                currentControl.Changed += ControlChangedHandler;
                handled = true;
                return evalOperationData;
            }
            //если не нашли, то начинаем активно усложнять
            if (evalOperationData[1].Contains("."))
            {
                // A dotted path "table.field" is split into alias and field, and only the first
                // two parts are used.
                string[] tableAndField = evalOperationData[1].Split('.');

                //#256464 - учим обходить по номеру отношения
                int relationNumber;
                // A numeric table part names a relation: 0 means the calculation control's own
                // alias, and n means the child table of relation n-1. For example, "2.summa" reads
                // field summa from Relations[1].ChildTable.
                if (int.TryParse(tableAndField[0], out relationNumber))
                {
                    if (relationNumber == 0) // главная таблица
                    {
                        tableAndField[0] = m_control.Alias;
                    }
                    else
                    {
                        tableAndField[0] = m_document.Data.Relations[relationNumber - 1].ChildTable;
                    }
                }

                evalOperationData[2] = tableAndField[0];
                evalOperationData[1] = tableAndField[1];
            }
            // Second lookup, by field only. If this also fails, the triple is returned unbound
            // with handled false, and ParseCalculationString subscribes to a grid instead.
            IControl control = GetControl(evalOperationData[0], evalOperationData[2], evalOperationData[1]);

            if (control != null)
            {
                m_cachedControls.Add(parametr, control);
                evalOperationData[2] = control.Alias;
                control.Changed += ControlChangedHandler;
                handled = true;
            }
            return evalOperationData;
        }

        /// <summary>
        /// Anything without a cache entry counts as constant; among operands from the calculation
        /// string, only quoted literals lack one.
        /// </summary>
        protected bool IsConstant(string parameter)
        {
            return m_cachedExpressions == null || !m_cachedExpressions.ContainsKey(parameter);
        }

        /// <summary>
        /// Returns the current text of an operand, or the operand itself when it is constant;
        /// values that cannot be read give an empty string.
        /// </summary>
        protected string EvaluateParameter(string parameter)
        {
            if (IsConstant(parameter))
            {
                return parameter;
            }
            string[] parsedData = m_cachedExpressions[parameter];
            string value = "";
            switch (parsedData[0])
            {
                case "column":
                case "gridrow": //Приганяем к полю || Выбранная сетка
                    // A bound control answers directly through its Text. Otherwise, an empty alias
                    // reads the current value from the first document grid, and a set alias reads
                    // the grid with that alias.
                    if (m_cachedControls.ContainsKey(parameter))
                    {
                        value = m_cachedControls[parameter].Text;
                    }
                    else if (Misc.IsStringEmpty(parsedData[2])) //Первая в коллекции сетка
                    {
                        // With no grids in the document, the result stays empty.
                        if (m_control.DocumentControls.DocumentGridsList.Count > 0)
                        {
                            string alias = m_control.DocumentControls.DocumentGridsList[0].Alias;
                            object currentValue = m_control.DocumentControls.Document.GetCurrentValue(alias, parsedData[1]);
                            if (currentValue != null)
                                value = currentValue.ToString();
                        }
                    }
                    else
                    {
                        value = m_control.DocumentControls.GetValueFromGrid(parsedData[2], parsedData[1]);
                    }
                    break;

                case "gridallrow": //Приганяем к полю || Все сетки
                    // Sums the column over the bound grid's top-level rows, skipping cells whose
                    // text does not parse as a double; for example 10, "" and 5 give 15. An
                    // unbound operand, or a control that is not an UltraGrid, yields an empty
                    // string.
                    if (m_cachedControls.ContainsKey(parameter))
                    {
                        UltraGrid grid = m_cachedControls[parameter].ThisControl as UltraGrid;
                        if (grid != null)
                        {
                            try
                            {
                                double sum = 0;
                                foreach (UltraGridRow row in grid.Rows)
                                {
                                    double val;
                                    if (double.TryParse(row.Cells[parsedData[1]].Text, out val))
                                        sum += val;
                                }
                                value = sum.ToString();
                            }
                            catch (Exception e)
                            {
                                // Errors while summing are logged, and the value stays empty.
                                ClientLogger.Error(string.Format("Ошибка вычисления суммы {0}", parameter), e);
                            }
                        }
                    }
                    break;
                case ROSPIS_FUNC:
                    value = CountRospisRest(parsedData);
                    break;
                default:
                    // Any other function kind returns its first argument as the value; for example
                    // {"round", "15", ""} yields "15".
                    value = parsedData[1];
                    break;
            }
            return value;
        }

        /// <summary>
        /// Collects each row in the example row's sibling collection whose cells in all search
        /// fields have the same text as the example row, including the example row itself. An empty
        /// field list matches every sibling.
        /// </summary>
        protected static UltraGridRow[] GetRepeatingRows(UltraGridRow exampleRow, string[] searchFields)
        {
            List<UltraGridRow> result = new List<UltraGridRow>();
            bool found;
            foreach (UltraGridRow row in exampleRow.ParentCollection)
            {
                found = true;
                foreach (string field in searchFields)
                {
                    if (exampleRow.Cells[field].Text != row.Cells[field].Text)
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    result.Add(row);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Computes the unallocated remainder for the active row's group. evalData[1..7] name the
        /// grouping fields, [8] the total field, [9] the allocated field and [10] the field that
        /// receives the result. For example, a total of 1000 with allocations of 300 and 200 in the
        /// group writes 500 into field [10] of each grouped row and returns "500".
        /// </summary>
        protected string CountRospisRest(string[] evalData)
        {
            if (m_resultEvaluating)
            {
                return "";
            }
            string[] searchFilters = new string[7];
            // The seven grouping field names start right after the kind element.
            Array.Copy(evalData, 1, searchFilters, 0, searchFilters.Length);
            WGrid grid = m_control as WGrid;
            if (grid == null)
            {
                return "";
            }
            UltraGridRow exampleRow = grid.GetActiveRow();
            if (exampleRow == null)
            {
                return "";
            }
            UltraGridRow[] repeatingRows = GetRepeatingRows(exampleRow, searchFilters);

            double totalRospisValue = 0;
            double val;
            foreach (UltraGridRow row in repeatingRows)
            {
                // Blank or non-numeric allocations count as zero.
                if (!Misc.IsStringEmpty(row.Cells[evalData[9]].Text) && double.TryParse(row.Cells[evalData[9]].Text, out val))
                {
                    totalRospisValue += val;
                }
            }

            double totalValue;
            if (!double.TryParse(exampleRow.Cells[evalData[8]].Text, out totalValue))
            {
                // A total that does not parse leaves the rows untouched and returns an empty
                // string.
                return "";
            }
            totalValue -= totalRospisValue;
            m_resultEvaluating = true;
            foreach (UltraGridRow row in repeatingRows)
            {
                row.Cells[evalData[10]].Value = totalValue;
            }
            m_resultEvaluating = false;
            return totalValue.ToString();
        }

        /// <summary>
        /// Does nothing in this class. Each subscribed change reaches it through
        /// ControlChangedHandler, so a derived class supplies the calculation in an override.
        /// </summary>
        public virtual void Evaluate()
        {

        }

        /// <summary>
        /// Shared target of all control and grid change subscriptions. An exception from Evaluate
        /// is logged and swallowed, so it does not reach the control that raised the event.
        /// </summary>
        protected void ControlChangedHandler(IControl sender, ControlHandlerArgs args)
        {
            try
            {
                Evaluate();
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка автовычисления параметров", ex);
            }
        }
        #endregion

        /// <summary>
        /// Проверяет есть ли в этом автовычислении ссылка на указанный столбец таблицы
        /// </summary>
        /// <param name="column">Столбец для проверки</param>
        /// <returns>true - есть</returns>
        public bool Contains(DataColumn column)
        {
            // Returns true on the first expression that refers to the column.
            foreach (KeyValuePair<string, string[]> expression in m_cachedExpressions)
            {
                //автовычисления, котрое не найдено в коллекции не будет обновлено
                if (!m_cachedControls.ContainsKey(expression.Key))
                {
                    string[] parsedData = expression.Value;
                    // A three-element triple matches when its field equals the column name
                    // ignoring case and its alias is empty or equals the column's table name; for
                    // example {"gridrow", "summa", ""} matches a column summa of any table.
                    if (parsedData.Length == 3)
                    {
                        if (parsedData[1].Equals(column.ColumnName, StringComparison.InvariantCultureIgnoreCase) &&
                            (Misc.IsStringEmpty(parsedData[2]) ||
                             parsedData[2].Equals(column.Table.TableName, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // Longer arrays are compared by column name only, against every element
                        // after the kind.
                        for (int i = 1; i < parsedData.Length; i++)
                        {
                            if (parsedData[i].Equals(column.ColumnName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
