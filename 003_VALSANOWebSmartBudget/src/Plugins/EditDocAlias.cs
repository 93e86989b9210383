/*
 * Hands the six ARGS entries to Document.EditDocAlias for the DOCUMENT given second. A null ARGS,
 * or one of any other length, is logged and shown in an error box, and the call stops.
 */
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("ARGS, DOCUMENT")]
	public class EditDocAlias : IPluginInterface
	{
		public EditDocAlias()
		{
		}

		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 2);

			string[] args = callParameters[0] as string[];
			if(args == null || args.Length != 6)
			{
				if(args == null)
				{
					ClientLogger.Error("Ошибка вызова плагина AddDocAlias. args == null");
				}
				else
				{
					ClientLogger.Error("Ошибка вызова плагина AddDocAlias. Неверное число параметров args");
				}
				MessageBox.Show("Некорректные параметры вызова модуля AddDocAlias.", "Ошибка вызова модуля.",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}

			Document doc = callParameters[1] as Document;
			// A DOCUMENT that is not a Document is silently skipped with no message.
			if(doc != null)
			{
				doc.EditDocAlias(args);
			}

			return null;
		}

		#endregion


	}
}
