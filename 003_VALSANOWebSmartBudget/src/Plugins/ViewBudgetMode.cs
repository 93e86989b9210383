/*
 * Switches a document into budget view mode with up to three ARGS values. The argument count and
 * the document are checked before Document.ViewBudgetMode is called.
 */
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("DOCUMENT, ARGS")]
	public class ViewBudgetMode : IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			ClientLogger.Debug("Вызов плагин счета бюджета");
			PluginUtils.CheckCallParameters(callParameters, 2);
			
			string[] args = callParameters[1] as string[];
			// A missing ARGS becomes an empty array, so zero to three entries are all accepted.
			if (args == null)
			{
				args = new string[0];
			}

			// Four or more entries are logged and rejected; for example, a length of 4 shows the
			// error box.
			if (args.Length> 3)
			{
				ClientLogger.Error("Количество параметров вызова плагина в ARGS неверно == "+args.Length);
				System.Windows.Forms.MessageBox.Show("Неверные парметры вызова модуля.", 
					"Ошибка", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
				return null;
			}
			
			// ARGS is checked before DOCUMENT, so a bad count is reported even when the document
			// is also missing.
			Document doc = callParameters[0] as Document;
			if(doc == null)
			{
				ClientLogger.Error("Параметр вызова плагина [document], равен null");
				System.Windows.Forms.MessageBox.Show("Неверные парметры вызова", "Ошибка", System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
				return null;
			}

			doc.ViewBudgetMode(args);

			return null;
		}

		#endregion 
	}
}
