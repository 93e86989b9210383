namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Что удалять из выбранных документов
    /// </summary>
    public enum DeleteDocumentsAction
    {
        /// <summary>
        /// Ничего (действие не выбрано)
        /// </summary>
        None,

        /// <summary>
        /// Только локальные документы
        /// </summary>
        LocalOnly,

        /// <summary>
        /// Только документы на сервере
        /// </summary>
        ServerOnly,

        /// <summary>
        /// Локальные документы и документы на сервере
        /// </summary>
        All
    }
}
