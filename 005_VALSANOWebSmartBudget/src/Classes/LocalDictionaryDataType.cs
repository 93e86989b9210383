namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Способы представления данных у справочников
	/// </summary>
	public enum LocalDictionaryDataType
	{
		/// <summary>
		/// Это фиг знает что...
		/// </summary>
		None,
		/// <summary>
		/// Справочник с данными о юрлицах. Код = ИД; Значение = "КЛЮЧ";"Короткое имя";"Полное имя"
		/// </summary>
		Correspondent,
		/// <summary>
		/// Справочник с BIC-ами. Код = ИД; Значение = "BIC";"Название"
		/// </summary>
		Bank,
		/// <summary>
		/// Назначения платежей
		/// </summary>
		Note
	}
}
