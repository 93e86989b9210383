using System;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Атрибут параметров вызываемых методов
    /// </summary>
    public class CallParametersAttribute : Attribute
    {
        /// <summary>
        /// Raw parameter string as given to the attribute; it is stored without parsing.
        /// </summary>
        public readonly string methodParams;     //параметры с которыми можно вызвать метод

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="methodParameters"></param>
        public CallParametersAttribute(string methodParameters)
        {
            methodParams = methodParameters;
        }
    }
}
