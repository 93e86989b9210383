using VALSANO.Web.SmartBudget.Forms;

namespace VALSANO.Web.SmartBudget.Client
{
    /// <summary>
    /// Открытие объектов навигатора
    /// </summary>
    public partial class FormNavigator
    {
        #region Private

        /// <summary>
        /// Список документов или записей справочника в дочернем окне главного
        /// </summary>
        partial void OpenDocumentList(string objectCode, string link)
        {
            new FormDocumentList(objectCode, link).Show();
        }

        #endregion
    }
}
