namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Возможные состояния справочника. Если в справоники каждая запись рассматривается как конкретный объект, то справочник - это объект верхнего уровня.
	/// </summary>
	public enum DictionaryState
	{
		/// <summary>
		/// В справочнике нет данных (ни одной записи)
		/// </summary>
		NO_RECORDS,
		/// <summary>
		/// В справочнике только одна запись
		/// </summary>
		ONE_RECORD,
		/// <summary>
		/// В справочнике несколько записей
		/// </summary>
		MULTI_RECORDS
	}

}
