/*
 * Resets the analytic signs of the selected documents on the server, then reloads the list form
 * from the server. LINK and the comma-separated LINKS go through Utils.EvalLinks. Any negative
 * link, meaning an unsaved local document as the warning text says, stops the call before the
 * server is reached. The server call gets the document list and the links. Its result goes through
 * CommonUtils.ShowErrMsg before success is reported.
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
	public class ResetAnaliticSigns: IPluginInterface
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

			string[] resetDocLinks = Utils.EvalLinks(selectedLinks, link);

			if (Utils.HasNegativeLinks(resetDocLinks))
			{
				System.Windows.Forms.MessageBox.Show("Предварительно сохраните локальные документы на сервер", "Внимание", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Warning);
				return null;
			}

			// DOC_LIST is checked after the link checks, so a local-document warning comes first.
			DocumentList docList = callParameters[3] as DocumentList;
			if(docList == null)
			{
				ClientLogger.Error("Параметр вызова плагина [DOC_LIST], равен null");
				System.Windows.Forms.MessageBox.Show("Неверные параметры вызова модуля.", "Ошибка", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
				return null;
			}

			ServerResult result = Classes.AnaliticSigns.ResetSigns(docList, resetDocLinks);

			// A true answer from ShowErrMsg ends the call with no success message and no reload.
			if (CommonUtils.ShowErrMsg(result, "Ошибка сброса аналитических признаков. "))
			{
				return null;
			}

			System.Windows.Forms.MessageBox.Show("Аналитические признаки сброшены успешно!", "Внимание", System.Windows.Forms.MessageBoxButtons.OK,
				System.Windows.Forms.MessageBoxIcon.Information);

			// FORM is checked only after a successful reset. A missing form leaves the signs reset
			// and the list unrefreshed.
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
