/*
 * Undoes the last analytic sign of the selected documents on the server, then reloads the list
 * form from the server. Any negative link, meaning an unsaved local document, stops the call with
 * a warning. A result that ShowErrMsg reports as an error ends the call before the success
 * message.
 */
using System;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("LINK, LINKS, FORM, DOC_LIST")]
	public class UndoAnaliticSigns: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 4);

			string strLinks = callParameters[1] as string;

			string[] selectedLinks = null;
			// An empty LINKS leaves selectedLinks null, so the link set comes from LINK alone.
			if (!Misc.IsStringEmpty(strLinks))
				selectedLinks = strLinks.Split(',');

			string link = callParameters[0] as string;

			string[] undoDocLinks = Utils.EvalLinks(selectedLinks, link);

			if (Utils.HasNegativeLinks(undoDocLinks))
			{
				System.Windows.Forms.MessageBox.Show("Предварительно сохраните локальные документы на сервер", "Внимание", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Warning);
				return null;
			}

			// RunSigns gets the list, the links and true; a DOC_LIST that is not a DocumentList
			// reaches it as null.
			ServerResult result = Classes.AnaliticSigns.RunSigns(callParameters[3] as DocumentList, undoDocLinks, true);

			if (CommonUtils.ShowErrMsg(result, "Ошибка отмены последнего аналитического признака. "))
			{
				return null;
			}

			System.Windows.Forms.MessageBox.Show("Последний аналитический признак отменен успешно!", "Внимание", System.Windows.Forms.MessageBoxButtons.OK,
				System.Windows.Forms.MessageBoxIcon.Information);

			// FORM is checked only after the undo succeeded, so a missing form leaves the list
			// stale.
			FormDocumentList formDocList = callParameters[2] as FormDocumentList;
			if(formDocList == null)
			{
				System.Windows.Forms.MessageBox.Show("Ошибка обновления списка документов", "Ошибка", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
				return null;
			}
			formDocList.LoadDocumentListFromServer();

			return null;
		}

		#endregion 
	}
}
