namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Виды событий над объектами
	/// </summary>
	internal enum EventType
	{
		/// <summary>
		/// Kinds of action a user can perform on an object.
		/// </summary>
		Copy,
		Delete,
		DragDrop,
		Edit,
		New
	}
}
