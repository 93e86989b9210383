/*
 * Deletes the local copies of the selected documents from a document list and then reloads the
 * list form from the cache. LINK and the comma-separated LINKS go through Utils.EvalLinks. A null
 * result asks for a selection.
 */
using System;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("LINK, LINKS, DOC_LIST, FORM")]
	public class DeleteLocalDocuments: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 4);

			string strLinks = callParameters[1] as string;

			string[] selectedLinks = null;
			if (!Misc.IsStringEmpty(strLinks))
				selectedLinks = strLinks.Split(',');

			string link = callParameters[0] as string;

			string[] deleteDocLinks = Utils.EvalLinks(selectedLinks, link); 
			if(deleteDocLinks == null)
			{
				MessageBox.Show("Выберите документы для удаления", "Внимание", MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return null;
			}

			DocumentList docList = callParameters[2] as DocumentList;

			string[] notDeleted;
			bool smthDeleted;
			// notDeleted gets the links that were left in place and is not read here. smthDeleted
			// tells whether at least one document was removed.
			docList.DeleteLocalDocuments(deleteDocLinks, out notDeleted, out smthDeleted);

			// With nothing deleted the user is told so and the form is not reloaded.
			if(!smthDeleted)
			{
				MessageBox.Show("Нет локальных документов для удаления", "Внимание", MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return null;
			}

			// FORM is checked only after deletion, so a missing form leaves the documents deleted
			// but the list not refreshed.
			FormDocumentList formDocList = callParameters[3] as FormDocumentList;
			if(formDocList == null)
			{
				ClientLogger.Error("Параметр FORM для DeleteLocalDocuments равен null");
				MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
			formDocList.LoadDocumentListFromCache();

			return null;
		}

		#endregion 
	}
}
