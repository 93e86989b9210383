/*
 * Mutable record of the Type, Value and Rel strings. Every field starts empty rather than null,
 * and the constructors fill only Type, or Type and Value.
 */
using System;

namespace VALSANO.Web.SmartBudget.KSBase
{
    public class ParamRecord
    {
        public String Type = "";
        public String Value = "";
        public String Rel = "";

        //Используется для организации описаний
        public ParamRecord()
        {
        }

        public ParamRecord(String paramType)
        {
            Type = paramType;
        }

        public ParamRecord(String paramType, String val)
        {
            Type = paramType;
            Value = val;
        }
    }
}
