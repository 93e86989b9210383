/*
 * Runs a service module, named by the schema's object code and TOOL_CODE, on the selected
 * documents. When ARGS[0] is present, it is a confirmation question, and any answer but Yes
 * cancels.
 */
using System;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("DOC_SCHEMA, TOOL_CODE, LINK, LINKS, ARGS")]
	public class ServiceModule: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 5);

			string[] args = callParameters[4] as string[];
			// Null or empty ARGS skips the question and runs straight on.
			if (args != null && args.Length > 0 && MessageBox.Show(args[0], "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
			{
				return null;
			}

			DocumentSchema docSchema = callParameters[0] as DocumentSchema;

			string toolCode = callParameters[1] as string;

			string strLinks = callParameters[3] as string;

			string[] selectedLinks = null;
			if (!Misc.IsStringEmpty(strLinks))
				selectedLinks = strLinks.Split(',');

			string link = callParameters[2] as string;

			string[] serviceParamDocs = Utils.EvalLinks(selectedLinks, link); 
			// A null result from EvalLinks means no selection and stops before the module runs.
			if(serviceParamDocs == null)
			{
				MessageBox.Show("Выберите документы", "Внимание", MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return null;
			}

			// The module receives the schema's object code, the tool code and the evaluated links
			// as its parameters.
			CommonUtils.ExecServiceModule(docSchema.ObjectProperties.Code, toolCode, serviceParamDocs);

			return null;
		}

		#endregion
	}
}
