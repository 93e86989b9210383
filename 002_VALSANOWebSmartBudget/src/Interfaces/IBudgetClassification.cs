/*
 * Contract that returns a string for a named field, given the calling DataRow.
 */
using System.Data;

namespace VALSANO.Web.SmartBudget.Interfaces
{
	public interface IBudgetClassification
	{
		string GetRelationFieldValue(string fieldName, DataRow calledRow);
	}
}
