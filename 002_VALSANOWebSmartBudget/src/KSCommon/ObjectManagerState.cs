namespace VALSANO.Web.SmartBudget.KSCommon
{
    /// <summary>
    /// Состояние менеджера объектов
    /// </summary>
    public enum ObjectManagerState
    {
        IDLE,
        WORK
    }
}
