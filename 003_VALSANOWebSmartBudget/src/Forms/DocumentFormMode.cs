namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Режимы формы списка документов, передаваемые вместо кода объекта
    /// </summary>
    public static class DocumentFormMode
    {
        /// <summary>
        /// Список первичных документов (образов): код схемы первичного документа
        /// (DocumentSchema.PRIMARY_SCHEMA_CODE)
        /// </summary>
        public const string DOCUMENT_MODE_PRIMARY_IMAGE = "DOCUMENT_MODE_PRIMARY_IMAGE";
    }
}
