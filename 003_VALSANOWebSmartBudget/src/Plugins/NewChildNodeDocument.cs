using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Новый дочерний документ
    /// </summary>
    [CallParameters( "DOC_SCHEMA, DOC_LIST, LINK" )]
    public class NewChildNodeDocument : IPluginInterface
    {

        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            // Three parameters are required; the third is the parent link for the new child
            // document.
            PluginUtils.CheckCallParameters( callParameters, 3 );
            // ToString() throws if the link parameter is null, so the caller must always pass a
            // value.
            string parentLink = callParameters[2].ToString();
            
            FormEdit formEdit = new FormEdit( callParameters[0] as DocumentSchema /* Схема документа*/, callParameters[1]  as DocumentList /* Список документов*/,parentLink);
            formEdit.Show();
            return null;
        }
        #endregion
    }
}
