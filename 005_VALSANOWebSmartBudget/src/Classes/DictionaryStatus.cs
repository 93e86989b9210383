namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Возможные состояния справочника
	/// </summary>
	public enum DictionaryStatus
	{
		/// <summary>
		/// Как только централизованный менеджер начинает работу, он классифицирует все справочники как == NotInitialized
		/// </summary>
		NotInitialized,
		/// <summary>
		/// Справочник загружается с сервера
		/// </summary>
		Loading,
		/// <summary>
		/// Справочник загружен с сервера (Каждый справочник должен получить это состояние как минимум ОДИН раз)
		/// </summary>
		Loaded,
		/// <summary>
		/// Updating and Updated follow Loaded, for reloads of a dictionary that has already been
		/// loaded.
		/// </summary>
		Updating,
		Updated
	}
}
