/*
 * Declares a parameterless callback that signals a changed document list.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
	public delegate void DocumentListChanged();
}
