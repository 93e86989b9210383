/*
 * Shows the information form modally and disposes it on close; the call parameters are never read.
 */
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("")]
	public class Info : IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			using (FormInfo infoForm = new FormInfo())
				infoForm.ShowDialog();
			return null;
		}

		#endregion 
	}
}
