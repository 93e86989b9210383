/*
 * Builds a new document from the schema code in ARGS[0] and shows it in a small, fixed-size modal
 * edit dialog.
 */
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	[CallParameters("ARGS")]
	public class Form_doc : IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 1);

			string[] args = callParameters[0] as string[];
			// Only the first ARGS entry is read.
			DocumentSchema docSchema = DocumentSchema.PrepareSchema(args[0]);
			ObjectManager manager = ObjectManager.PrepareManager(docSchema);
			manager.GetManagedWithProgress();
			// Link "0" with a null list: the document belongs to no list.
			Document doc = new Document(docSchema, "0", null);
			FormEdit frm = new FormEdit(doc, true, true);
			// 320 by 250 pixels, with no maximize button and a fixed dialog border, keeps the form
			// at this size.
			frm.Size = new System.Drawing.Size(320, 250);
			frm.MaximizeBox = false;
			frm.FormBorderStyle = FormBorderStyle.FixedDialog ;
			frm.ShowDialog();
			return null;
		}

		#endregion 
	}
}
