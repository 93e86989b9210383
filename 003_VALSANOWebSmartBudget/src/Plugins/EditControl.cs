using System.Windows.Forms;
using Infragistics.Win.UltraWinTree;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	/// <summary>
	/// Runs a tree editing command named by ARGS[0] on the current UltraTree; other controls are
	/// ignored silently.
	/// </summary>
	[CallParameters("CUR_CONTROL, ARGS")]
	public class EditControl: IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 2);

			UltraTree tree = callParameters[0] as UltraTree;
			if (tree == null)
			{
				return null;
			}

			// ARGS must be a non-empty string array, otherwise this line throws.
			string command = (callParameters[1] as string[])[0];
			
			switch (command)
			{
				case "cut":
					tree.CutSelectedNodes();
					break;
				case "copy":
					tree.CopySelectedNodes();
					break;
				case "paste":
					tree.PasteNodes();
					break;
				case "delete":
					tree.PerformAction(UltraTreeAction.DeleteNodes, false, false);
					break;
				case "new":
					// New nodes are only created when the tree allows pasting.
					if(tree.Override.AllowPaste != Infragistics.Win.DefaultableBoolean.True)
						break;
					UltraTreeNode newNode;
					// With a selection the new node becomes a child of the first selected node,
					// otherwise a root node. The node has no key: a key must be unique within the
					// tree, and the node gets its key when the tree is saved.
					if (tree.SelectedNodes != null && tree.SelectedNodes.Count > 0)
						newNode = tree.SelectedNodes[0].Nodes.Add(null, "");
					else
						newNode = tree.Nodes.Add(null, "");
					// Selecting before BeginEdit puts the new node straight into label editing.
					newNode.Selected = true;
					newNode.BeginEdit();
					break;
				case "edit":
					tree.PerformAction(UltraTreeAction.EditNode, false, false);
					break;
			}

			return null;
		}

		#endregion 
	}
}
