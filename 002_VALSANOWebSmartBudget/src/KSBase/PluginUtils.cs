using System;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Функции плагинов
    /// </summary>
    public static class PluginUtils
    {
        /// <summary>
        /// Проверяет число параметров вызова плагина; иначе - исключение
        /// </summary>
        public static void CheckCallParameters(object[] callParameters, int count)
        {
            if (callParameters == null || callParameters.Length != count)
            {
                throw new ArgumentException(string.Format("Неверное число параметров вызова модуля: ожидается {0}, передано {1}.",
                    count, callParameters == null ? 0 : callParameters.Length));
            }
        }
    }
}
