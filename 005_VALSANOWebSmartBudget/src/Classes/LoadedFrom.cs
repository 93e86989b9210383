namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Откуда были загружены данные
	/// </summary>
	public enum LoadedFrom
	{
		/// <summary>
		/// Не загружались нафиг
		/// </summary>
		None,
		/// <summary>
		/// Были загружены из локального кэша
		/// </summary>
		Cache,
		/// <summary>
		/// Были загружены с сервера
		/// </summary>
		Server
	}
}
