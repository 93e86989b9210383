/*
 * Opens an edit window for each selected document. It first checks that position 0 holds a
 * DocumentSchema and position 1 a non-blank value. It then splits the link string on commas and
 * shows one non-modal FormEdit per link, each using the same schema and the DocumentList from
 * position 2.
 */
using System;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSPrimary;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Client;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Редактировать документ
    /// </summary>
    [CallParameters( "DOC_SCHEMA, LINK, DOC_LIST" )]
    public class EditDocument : IPluginInterface
    {

        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            PluginUtils.CheckCallParameters( callParameters, 3 );
                        
            if ( !( callParameters[0] is DocumentSchema ) )
            {
                MessageBox.Show( "Неверные параметры вызова модуля редактирования" );
                return null;
            }

           

            // The value is converted with ToString, so any non-null object is accepted, and text
            // made only of whitespace counts as no selection.
            if ( callParameters[1] == null || callParameters[1].ToString() == null || callParameters[1].ToString().Trim() == string.Empty )
            {
                MessageBox.Show( "Выберите документ  для редактирования", "Сообщение", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
                return null;
            }

            string selectedLinks =  callParameters[1].ToString();
            // A trailing comma is removed first, so "5,7," yields {"5","7"} with no third empty
            // link; empty entries in the middle are kept.
            string[ ] links = selectedLinks.TrimEnd( new char[] { ',' } ).Split( new char[] { ',' } );

            foreach ( string link in links )
            {

                // Show rather than ShowDialog lets the loop open every window without waiting for
                // the previous one to close.
                FormEdit formEdit = new FormEdit( callParameters[0] as DocumentSchema, link, callParameters[2] as DocumentList );
                formEdit.Show();
            }
            return null;
        }
        #endregion
    }
}
