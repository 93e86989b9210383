namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Объект, который может привязываться к любой строке грида для хранения информации по объекту
    /// </summary>
    public class TreeLeaf
    {
        /// <summary>
        /// Свойство - описывает класс или объект
        /// </summary>
        public bool IsParent
        {
            get { return m_isParent; }
        }

        /// <summary>
        /// Код объекта
        /// </summary>
        private readonly string m_objectCode;

        /// <summary>
        /// Является ли узел родителем
        /// </summary>
        private readonly bool m_isParent = true;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="objectCode">Код объекта</param>
        /// <param name="parent">Родитель или нет</param>
        public TreeLeaf(string objectCode, string parent)
        {
            m_objectCode = objectCode;
            // Only the exact string "1" marks a parent; null, "0", "true" or " 1" all give false.
            m_isParent = parent == "1";
        }

        /// <summary>
        /// Преобразовать лист в строку
        /// </summary>
        /// <returns>Строку</returns>
        public override string ToString()
        {
            // A missing code is reported as an empty string so the leaf can be shown in a grid
            // cell without a null check.
            if (m_objectCode == null) return "";
            return m_objectCode;
        }
    }
}
