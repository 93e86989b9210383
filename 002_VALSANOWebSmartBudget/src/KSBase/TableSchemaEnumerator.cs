using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Итератор схем TableSchemaCollection
    /// </summary>
    public class TableSchemaEnumerator : IEnumerator
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="tableSchemas">Коллекция схем таблиц</param>
        public TableSchemaEnumerator(Dictionary<string, TableSchema> tableSchemas)
        {
            m_tableSchemas = tableSchemas;
            // The inner enumerator is taken once here; changing the dictionary afterwards makes
            // MoveNext throw.
            m_enumerator = m_tableSchemas.GetEnumerator();
        }

        /// <summary>
        /// Переходит на следующую схему в коллекции
        /// </summary>
        /// <returns>true - Если переход состоялся успешно, false - если были достигнуты границы коллекции</returns>
        public bool MoveNext()
        {
            return m_enumerator.MoveNext();
        }

        /// <summary>
        /// Переходит в начало итерации
        /// </summary>
        public void Reset()
        {
            m_enumerator.Reset();
        }

        /// <summary>
        /// Возвращает текущий элемент итерации
        /// </summary>
        public object Current
        {
            // Unwraps the pair to hand back only the schema; the key is already the schema's own
            // table name.
            get { return ((KeyValuePair<string, TableSchema>)m_enumerator.Current).Value; }
        }

        /// <summary>
        /// Коллекция схем таблиц
        /// </summary>
        private readonly Dictionary<string, TableSchema> m_tableSchemas;

        /// <summary>
        /// Родной итератор
        /// </summary>
        private readonly IEnumerator m_enumerator;
    }
}
