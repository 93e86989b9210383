/*
 * Builds a text field from a formula and also splits such text back into values. Evaluate
 * concatenates the evaluated formula items and writes the result to the control. ParseValue walks
 * the same items in reverse: it uses the constant items as separators to cut the text into values
 * for the variable items. The formula comes from the control's AutoStrClaculation through the base
 * constructor.
 */
using System;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using Misc=VALSANO.Web.SmartBudget.KSPrimary.Misc;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Автовычислимая строка
    /// </summary>
    class AutoStrCalculation : AutoCalculationBase
    {
        public AutoStrCalculation(Document doc, ControlTemplate control) :
            base(doc, control, control.AutoStrClaculation)
        {
        }

        public override void Evaluate()
        {
            // When disabled, both the control text and the last calculated value keep their old
            // contents.
            if (!m_enabled)
                return;

            String resultStr = string.Empty;

            foreach(string item in m_formula)
            {
                // Each item's evaluated text is appended in formula order, with no separator added
                // between items.
                resultStr += this.EvaluateParameter(item);
            }

            m_lastCalculated = resultStr;

            m_control.Text = resultStr;
        }

        /// <summary>
        /// Example: the formula [A, " - ", B] with "12 - 34" gives A="12"; the rest, "34", goes to
        /// B at the end. An empty value returns null.
        /// </summary>
        public virtual System.Collections.Specialized.StringDictionary ParseValue(string value)
        {
            if (Misc.IsStringEmpty(value))
                return null;

            string varName = "";
            string expression = value;
            System.Collections.Specialized.StringDictionary values =
                new System.Collections.Specialized.StringDictionary();
            string lastPart = "";

            foreach (string item in m_formula)  {
                lastPart = item;
                if (!IsConstant(item))
                {
                    // If two variables come in a row, the later name replaces the earlier one, so
                    // the earlier variable gets no value.
                    varName = item;
                }
                else
                {
                    var constantIndex = expression.IndexOf(item);

                    if (Misc.IsStringEmpty(varName))
                    {
                        // A leading constant that is missing from the text stops parsing with no
                        // values collected.
                        if (constantIndex <= -1)
                            break;
                        expression = expression.Substring(constantIndex + item.Length);
                    }
                    else
                    {
                        String variable = constantIndex > -1 
                            ? expression.Substring(0, constantIndex)
                            : expression;

                        values[varName] = variable;
                        // If the separator is not found, the current variable takes the whole
                        // remaining text and parsing stops.
                        if (constantIndex < 0) break;
                        // Skips the whole constant; e.g. "12 - 34" with separator " - " leaves "34".
                        expression = expression.Substring(constantIndex + item.Length);
		                
                        varName = "";
                    }
                } 
            }

            // A trailing variable takes whatever text is left; a formula ending in a constant adds
            // nothing here.
            if (!Misc.IsStringEmpty(lastPart) && !IsConstant(lastPart))
            {
                values[varName] = expression;	
            }

            return values;
        }
    }
}
