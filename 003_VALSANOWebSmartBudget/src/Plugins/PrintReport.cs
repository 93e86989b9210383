/*
 * Runs the report set up in a FormNewReport: it checks that position 0 holds such a form, wraps
 * the form in a ReportClass and calls ExecuteReport.
 */
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Plugins
{
    /// <summary>
    /// Сформировать отчет
    /// </summary>
    [CallParameters( "FORM" )]
    public class PrintReport : IPluginInterface
    {

        #region IPluginInterface Members

        /// <summary>
        /// Вызвать плагин
        /// </summary>
        /// <param name="callParameters">Параметры вызова плагина: {Название параметра: Тип объекта}</param>
        /// <returns>Объект пдля дельнейшей обработки</returns>
        public object Execute( params object[] callParameters )
        {
            PluginUtils.CheckCallParameters( callParameters, 1 );

            FormNewReport form = callParameters[0] as FormNewReport;
            if ( form == null )
            {
                MessageBox.Show("Некорректные параметры вызова модуля печати отчета.", "Ошибка печати отчета.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }
            // Only the form carries meaning here; the four remaining arguments are empty strings,
            // whereas PrintDocument fills them from service data.
            ReportClass report = new ReportClass( form, "", "", "", "" );
            report.ExecuteReport();

            return null;
        }
        #endregion
    }
}
