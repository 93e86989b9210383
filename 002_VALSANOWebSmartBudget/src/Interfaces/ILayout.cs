/*
 * Contract with parameterless Load and Save operations, neither of which returns a value.
 */
namespace VALSANO.Web.SmartBudget.Interfaces
{
	public interface ILayout
	{
		void Load();
		void Save();
	}
}
