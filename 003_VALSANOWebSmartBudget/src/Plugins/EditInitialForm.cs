/*
 * Opens a modal edit form in initial mode for the selected documents of a list. The form is built
 * on the DOCUMENTS_X401002_SHOW schema. Afterwards every check in the list grid is cleared.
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
	[CallParameters("DOC_LIST, LINK, LINKS")]
	public class EditInitialForm: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 3);

			string strLinks = callParameters[2] as string;

			string[] selectedLinks = null;
			if (!Misc.IsStringEmpty(strLinks))
				selectedLinks = strLinks.Split(',');

			string link = callParameters[1] as string;

			string[] initialDocLinks = Utils.EvalLinks(selectedLinks, link); 
			// Both a null and an empty link array count as no selection.
			if(initialDocLinks == null || initialDocLinks.Length == 0)
			{
				MessageBox.Show("Выберите документы для редактирования", "Внимание", MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return null;
			}
			
			DocumentList docList = callParameters[0] as DocumentList;
			DocumentSchema docSchema = DocumentSchema.PrepareSchema("DOCUMENTS_X401002_SHOW");
			ObjectManager manager = ObjectManager.PrepareManager(docSchema);
			// The manager loads the schema with progress before a document is built on it.
			manager.GetManagedWithProgress();
			// The document gets link "1" and the list as owner, and is then switched to initial
			// mode over the chosen links.
			Document doc = new Document(docSchema, "1", docList);
			doc.SetInitialMode(initialDocLinks);

			using (FormEdit frmEdit = new FormEdit(doc, true))
				frmEdit.ShowDialog();

			// Checks are cleared once the dialog closes, whatever its result.
			GridUtilities.SetAllChecks(docList.Grid, false);

			return null;
		}

		#endregion 
	}
}
