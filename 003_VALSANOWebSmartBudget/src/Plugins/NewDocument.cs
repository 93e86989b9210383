using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Создать новый документ
    /// </summary>
    [CallParameters( "DOC_SCHEMA, DOC_LIST" )]
    public class NewDocument : IPluginInterface
    {

        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            // The schema and list are cast with "as", so a wrong type reaches FormEdit as null
            // rather than throwing here.
            PluginUtils.CheckCallParameters( callParameters, 2 );
            FormEdit formEdit = new FormEdit( callParameters[0] as DocumentSchema /* Схема документа*/, callParameters[1] as DocumentList /* Список документов*/);
            // Shown modeless: the caller gets control back before the user finishes editing.
            formEdit.Show();
            return null;
        }
        #endregion

    }
}
