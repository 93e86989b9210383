namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    ///  Класс с данными для события, вызываемого при нажатии на элемент управления
    /// </summary>
    public class ControlHandlerArgs
    {
        /// <summary>
        /// Объект с входными данными
        /// </summary>
        public object Argument;

        /// <summary>
        /// Информирует была ли обработка в обработчике, если Proceed = false, то обработка проводится дефолтными средствами
        /// </summary>
        public bool Proceed;

        /// <summary>
        /// Конструктор
        /// </summary>
        public ControlHandlerArgs(object arg)
        {
            Argument = arg;
        }
    }
}
