/*
 * Contract exposing read-only create and insert SQL script strings, plus two parameterless void
 * operations.
 */
namespace VALSANO.Web.SmartBudget.Interfaces
{
	public interface IParser
	{
		string SqlScriptCreate { get; }
		string SqlScriptInsert { get; }
		void ReplaceForbiddenSymbols();
		void RestoreLineEnds();
	}
}
