/*
 * Runs a menu command against an open form found by its name. The two mds_ keys switch the main
 * form between tabbed and default MDI display.
 */
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("FORM, KEY")]
	public class FormMenuCommand: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 2);

			Form frm;
			try
			{
				// Application.OpenForms is indexed here by the form's Name.
				frm = Application.OpenForms[callParameters[0] as string];
			}
			catch
			{
				frm = null;
			}
			// A lookup that fails, or answers null because no open form has that name, finds no form.
			if (frm == null)
			{
				MessageBox.Show(string.Format("Формы {0} не существует!", callParameters[0]), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}
		
			string key = callParameters[1] as string;

			switch (key)
			{
				// v_navigator is accepted and does nothing; unknown keys also fall through with no
				// action.
				case "v_navigator":
					break;

				// These keys cast the found form to FormMain.
				case "mds_default":
					((FormMain)frm).ShowMDITabbed(false);
					break;

				case "mds_tabbed":
					((FormMain)frm).ShowMDITabbed(true);
					break;
			}

			return null;
		}

		#endregion 
	}
}
