namespace VALSANO.Web.SmartBudget.Classes {
    /// <summary>
    /// Типы таблиц документа (поле TableType связи)
    /// </summary>
    public static class TableType {
        /// <summary>
        /// Таблица бюджетной классификации
        /// </summary>
        public const int BudgetClassification = 11;
    }
}
