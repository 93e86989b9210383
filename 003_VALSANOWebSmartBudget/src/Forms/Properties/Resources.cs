namespace VALSANO.Web.SmartBudget.Forms.Properties
{
    /// <summary>
    /// Строки форм клиента (тексты полосы состояния формы списка документов)
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Получение схемы списка документов
        /// </summary>
        public static string ProgressDocumentListGetSchema
        {
            get { return "Получение структуры документа..."; }
        }

        /// <summary>
        /// Получение панели инструментов списка
        /// </summary>
        public static string ProgressDocumentListGetToolBar
        {
            get { return "Получение панели инструментов..."; }
        }

        /// <summary>
        /// Получение списка документов
        /// </summary>
        public static string ProgressDocumentListGetDocuments
        {
            get { return "Получение списка документов..."; }
        }

        /// <summary>
        /// Загрузка списка документов из кэша
        /// </summary>
        public static string ProgressDocumentListGetDocumentsFromCahce
        {
            get { return "Загрузка списка документов из кэша..."; }
        }

        /// <summary>
        /// Загрузка списка документов с сервера
        /// </summary>
        public static string ProgressDocumentListGetDocumentsFromServer
        {
            get { return "Загрузка списка документов с сервера..."; }
        }

        /// <summary>
        /// Удаление документов
        /// </summary>
        public static string ProgressDocumentListDelete
        {
            get { return "Удаление документов..."; }
        }

        /// <summary>
        /// Копирование документа
        /// </summary>
        public static string ProgressDocumentListCopy
        {
            get { return "Копирование документа..."; }
        }

        /// <summary>
        /// Копирование документа в черновики
        /// </summary>
        public static string ProgressDocumentListCopyOneToDraft
        {
            get { return "Копирование документа в черновики..."; }
        }

        /// <summary>
        /// Копирование документов в черновики
        /// </summary>
        public static string ProgressDocumentListCopyManyToDraft
        {
            get { return "Копирование документов в черновики..."; }
        }
    }
}
