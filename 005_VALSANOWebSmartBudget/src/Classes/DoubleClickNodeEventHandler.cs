namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Делегат для обработки события, когда на шаблонном дереве происходит дабл-клик
	/// </summary>
	public delegate void DoubleClickNodeEventHandler(object sender, DoubleClickNodeEventArgs e);
}
