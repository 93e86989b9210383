/*
 * Copies the selected documents of a document list form into drafts. The current LINK and the
 * comma-separated LINKS string go through Utils.EvalLinks, and a null result asks the user to
 * select documents.
 */
using System;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("LINK, LINKS, FORM")]
	public class CopyToDraft: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 3);

			string strLinks = callParameters[1] as string;

			string[] selectedLinks = null;
			// Only a non-empty LINKS is split at commas; otherwise selectedLinks stays null.
			if (!Misc.IsStringEmpty(strLinks))
				selectedLinks = strLinks.Split(',');

			string link = callParameters[0] as string;

			string[] copyDocLinks = Utils.EvalLinks(selectedLinks, link); 
			if(copyDocLinks == null)
			{
				MessageBox.Show("Выберите документы для копирования", "Внимание", MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return null;
			}

			// FORM is checked after the links, so an empty selection shows its prompt even when
			// the form is missing.
			FormDocumentList formDocList = callParameters[2] as FormDocumentList;
			if(formDocList == null)
			{
				ClientLogger.Error("Параметр FORM для DeleteLocalDocuments равен null");
				MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}

			formDocList.CopyToDraft(copyDocLinks, false);
			
			return null;
		}

		#endregion
	}
}
