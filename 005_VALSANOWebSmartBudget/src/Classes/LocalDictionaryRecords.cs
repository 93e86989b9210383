using System.Collections.Generic;
using System.Data;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Записи локального справочника (добавленные пользователем строки словаря).
    /// Сериализуется целиком в файл локального справочника.
    /// </summary>
    public class LocalDictionaryRecords : List<LocalDictionaryRecord>
    {
        /// <summary>
        /// Добавляет запись со значениями строки словаря
        /// </summary>
        public void Add(DataRow row)
        {
            Add(new LocalDictionaryRecord(row));
        }
    }
}
