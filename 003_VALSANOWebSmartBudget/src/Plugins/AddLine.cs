/*
 * Adds a row to one grid of the given document: the grid that holds focus, or else the document's
 * only grid. A missing document shows an error box, and so does nothing else.
 */
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("DOCUMENT")]
	public class AddLine : IPluginInterface
	{
		public AddLine()
		{
		}

		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 1);

			Document doc = callParameters[0] as Document;
			if(doc == null)
			{
				MessageBox.Show("Некорректные параметры вызова модуля.", "Ошибка вызова модуля.",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}

			if (doc.Controls.DocumentGridsList.Count == 0)
				return null;

			WGrid focusedGrid = null;

			foreach (IControl iCtrl in doc.Controls.DocumentGridsList)
			{
				WGrid grid = (WGrid) iCtrl;
				// ContainsFocus also catches focus inside a child of the grid control, such as a
				// cell editor. The first match in list order wins.
				if (grid.ThisControl.Focused || grid.ThisControl.ContainsFocus)
				{
					focusedGrid = grid;
					break;
				}
			}


			// With no focused grid, only a single-grid document has an unambiguous target; with
			// two or more grids nothing is added.
			if (focusedGrid == null)
			{
				if (doc.Controls.DocumentGridsList.Count > 1 || doc.Controls.DocumentGridsList.Count == 0)
					return null;
				focusedGrid = doc.Controls.DocumentGridsList[0] as WGrid;
			}

			focusedGrid.AddRow();

			return null;
		}

		#endregion
	}
}
