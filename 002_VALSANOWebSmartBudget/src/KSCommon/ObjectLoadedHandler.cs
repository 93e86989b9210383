using VALSANO.Web.SmartBudget.Interfaces;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Обработчик окончания асинхронной загрузки управляемого объекта
    /// </summary>
    public delegate void ObjectLoadedHandler(IManagableObject managable, object data);
}
