/*
 * Opens the scanner input dialog modally for the document list form passed as FORM; the dialog is
 * not disposed here.
 */
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("FORM")]
	public class ScannerInput: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 1);

			FormScannerInput frm = new FormScannerInput(callParameters[0] as FormDocumentList);
			frm.ShowDialog();
			return null;
		}

		#endregion
	}
}
