/*
 * Opens a print form for the server-saved documents among the selected ones. LINK and the
 * comma-separated LINKS go through Utils.EvalLinks. Utils.FilterNegativeLinks keeps the server
 * links. When local documents are in the selection, the user confirms that they will be skipped.
 */
using System;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("LINK, LINKS, DOC_SCHEMA")]
	public class PrintReestr: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 3);

			string link = callParameters[0] as string;

			string strLinks = callParameters[1] as string;

			string[] selectedLinks = null;
			// Only null is tested here, so an empty LINKS still splits into one empty entry: ""
			// gives [""].
			if (strLinks != null)
				selectedLinks = strLinks.Split(',');

			string [] printDocsLinks = Utils.EvalLinks(selectedLinks, link);
			if (printDocsLinks == null || printDocsLinks.Length == 0)
			{
				MessageBox.Show("Выберите документы для печати.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return null;
			}

			// If no links remain after filtering, every selected document is still local, and the
			// user is asked to save first.
			string[] serverLinks = Utils.FilterNegativeLinks(printDocsLinks);
			if (serverLinks == null || serverLinks.Length == 0)
			{
				MessageBox.Show("Предварительно сохраните документы на сервер.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return null;
			}

			DocumentSchema docSchema = callParameters[2] as DocumentSchema;

			// The user may cancel when local documents are present (the whole selection is checked);
			// with Yes only the filtered server links are printed.
			if(CommonUtils.HasLocalDocuments(docSchema, printDocsLinks))
			{
				System.Windows.Forms.DialogResult answer = System.Windows.Forms.MessageBox.Show("Документы не сохраненные на сервер напечатаны не будут.\r\n"+
					"Продолжить?", "Внимание", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);

				if(answer != System.Windows.Forms.DialogResult.Yes)
					return null;
			}
			
			// The print form opens modeless and is not disposed here, so the plugin returns at
			// once.
			FormPrint frm = new FormPrint(serverLinks);
			frm.Show();

			return null;
		}

		#endregion 
	}
}
