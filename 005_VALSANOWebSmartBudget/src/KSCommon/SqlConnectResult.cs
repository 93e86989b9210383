namespace VALSANO.Web.SmartBudget.KSCommon
{
	/// <summary>
	/// Состояние, возвращаемое при тесте подключения
	/// </summary>
	public enum SqlConnectResult
	{
		/// <summary>
		/// Успех
		/// </summary>
		Success,
		/// <summary>
		/// Провал связанный с ошибкой аутентификации
		/// </summary>
		LoginFailed,
		/// <summary>
		/// Провал по другим причинам
		/// </summary>
		Failed
	}
}
