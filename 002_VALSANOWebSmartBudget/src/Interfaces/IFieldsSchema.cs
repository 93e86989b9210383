/*
 * Contract that returns an integer maximum length for a field given by name.
 */
namespace VALSANO.Web.SmartBudget.Interfaces
{
	public interface IFieldsSchema
	{
		int GetMaxLength(string field);
	}
}
