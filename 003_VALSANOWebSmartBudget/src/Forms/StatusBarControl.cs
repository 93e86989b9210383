namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Номера панелей полосы состояния формы списка документов
    /// </summary>
    public enum StatusBarControl
    {
        /// <summary>
        /// Панель состояния (число документов)
        /// </summary>
        Status = 0
    }
}
