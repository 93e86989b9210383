using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Interfaces {
    /// <summary>
    /// Обработчик событий элемента управления документа
    /// </summary>
    public delegate void ControlHandler(IControl sender, ControlHandlerArgs args);
}
