/*
 * Deletes the current row of the grid whose control code is ARGS[0] in the given document.
 * Failures after the argument check are only logged, never shown.
 */
using System;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("ARGS, DOCUMENT")]
	public class DelDocAlias: IPluginInterface
	{
		public DelDocAlias()
		{
		}

		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			try
			{
				PluginUtils.CheckCallParameters(callParameters, 2);

				string[] args = callParameters[0] as string[];
				// Only args[0] is read; further entries are ignored, and an empty or null array
				// stops with an error box.
				if(args == null || args.Length == 0)
				{
					ClientLogger.Error("Не заданы аргументы вызова плагина DelDocAlias");
					MessageBox.Show("Некорректные параметры вызова модуля AddDocAlias.", "Ошибка вызова модуля.",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return null;
				}

				Document doc = callParameters[1] as Document;
				// An exception from this lookup or from DelRow, a null document included, is
				// caught below and only logged.
				WGrid grid = doc.Controls[args[0]] as WGrid;
				if(grid != null)
				{
					grid.DelRow();
				}
				else
				{
					ClientLogger.Error(string.Format("Не найден контрол с кодом {0}. Удаление alias невозможно", args[0]));
				}
			}
			catch(Exception ex)
			{
				ClientLogger.Error("Ошибка удаления alias из грида", ex);
			}

			return null;
		}

		#endregion


	}
}
