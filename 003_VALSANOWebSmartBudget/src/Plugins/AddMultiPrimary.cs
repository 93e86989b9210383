/*
 * Lets the user pick files in a dialog and creates one primary document for each file in the given
 * document list. Each document is saved locally and then added to the list. Cancelling the dialog
 * stops before anything is created. Any exception is logged and shown, which ends the remaining
 * files.
 */
using System;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Plugins
{
	/// <summary>
	/// Добавление первичных документов
	/// </summary>
	[CallParameters("DOC_LIST")]
	public class AddMultiPrimary : IPluginInterface
	{
		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			try
			{
				PluginUtils.CheckCallParameters(callParameters, 1);

				using (FormMultiPrimary frm = new FormMultiPrimary())
				{
					if(frm.ShowDialog() != DialogResult.OK)
						return null;

					DocumentList docList = callParameters[0] as DocumentList;
					DocumentSchema docScheme;
					// A list whose own schema is already primary is reused; otherwise the
					// primary-image schema is prepared and, when a manager exists, loaded with a
					// progress message.
					if (docList.Schema.IsPrimaryDocumentSchema)
					{
						docScheme = docList.Schema;
					}
					else
					{
						docScheme = DocumentSchema.PrepareSchema("DOCUMENT_MODE_PRIMARY_IMAGE");
						KSCommon.ObjectManager manager = KSCommon.ObjectManager.PrepareManager(docScheme);
						if(manager != null)
						{
							manager.ManagedObject.ManagerParams.ProgressMessage = "Получение схемы документа";
							manager.GetManagedWithProgress();
						}
					}
					foreach(string fileName in frm.FileNames)
					{
						// Each file gets a fresh document with link "0" whose header holds the
						// file name, the dialog comment and the current time.
						Document doc = new Document(docScheme, "0", docList); 
						doc.SetValueToHdrTable("filename", fileName);
						doc.SetValueToHdrTable("note", frm.Comment);
						doc.SetValueToHdrTable("date", DateTime.Now);
						// A failed local save skips only this file; it is not added to the list,
						// and later files still run.
						if (!doc.SaveToLocal(false))
						{
							MessageBox.Show(string.Format("Не удалось сохранить первичный документ {0}", fileName), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
							continue;
						}
						doc.AddDocumentToList();
					}
				}

			}
			catch(Exception ex)
			{
				ClientLogger.Error("Ошибка добавления первичных документов", ex);
				MessageBox.Show("Ошибка добавления первичных документов: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return null;
		}

		#endregion 
	}
}
