/*
 * Describes a named function call: a name fixed at construction, a dictionary of arguments keyed
 * by string, and a Handled flag that callers can set.
 */
using System;
using System.Collections.Generic;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.KSBase
{
    public class FunctionRecord
    {
        //Имя функции
        private readonly String m_functionName = "";

        /// <summary>
        /// Created by the parameterless constructor, which the named constructor chains to, so
        /// Arguments is not null. Callers fill it through the getter, and keys use the default
        /// case-sensitive comparer.
        /// </summary>
        private readonly Dictionary<String, ParamRecord> m_arguments;

        public String FunctionName
        {
            get { return m_functionName; }
        }

        public Dictionary<String, ParamRecord> Arguments
        {
            get { return m_arguments; }
        }

        private Boolean m_handled;
        public Boolean Handled
        {
            get { return m_handled; }
            set { m_handled = value; }
        }

        //Конструкторы
        public FunctionRecord()
        {
            m_arguments = new Dictionary<String, ParamRecord>();
        }

        public FunctionRecord(String funcName)
            : this()
        {
            m_functionName = funcName;
        }
    }
}
