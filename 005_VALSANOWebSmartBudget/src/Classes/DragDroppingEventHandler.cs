/*
 * Declares the handler signature for drag-dropping events carrying DragDroppingEventArgs.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
	public delegate void DragDroppingEventHandler(object sender, DragDroppingEventArgs e);
}
