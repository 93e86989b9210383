using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Plugins
{
	/// <summary>
	/// Плагин добавляет список признаков(aliase) выбранных из справочника
	/// в грид. Выбранные из грида строки перезатираются.
	/// </summary>
	/// <param name="ARGS">
	/// 0  код справочника
	/// 1  0 - выбираем несколько 1 - одну
	/// 2  0 - двойной клик
	/// 3  0 - группа не выбирается
	///    1 - можно выбрать группу
	/// 4  0 - дочерние папки не отображаются
	/// 5  1- отображать записи из дочерних папок
	/// </param>
	/// <param name="DOCUMENT">
	/// Документ, из которого вызывается плагин
	/// </param>
	[CallParameters("ARGS, DOCUMENT")]
	public class AddDocAlias : IPluginInterface
	{
		public AddDocAlias()
		{
		}

		#region IPluginInterface Members

		public object Execute(object[] callParameters)
		{
			PluginUtils.CheckCallParameters(callParameters, 2);

			string[] args = callParameters[0] as string[];
			// Exactly six ARGS are required, matching the six positions listed above.
			if(args == null || args.Length != 6)
			{
				// The log tells the two failure cases apart, but the user sees one message for
				// both.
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
			// A missing document is ignored silently, with no message and no log entry.
			if(doc != null)
			{
				doc.AddDocAlias(args);
			}

			return null;
		}

		#endregion

	}
}
