/*
 * Pairs a display text with a value of any type, and both can be read and changed after
 * construction.
 */
namespace VALSANO.Web.SmartBudget.Classes {
    /// <summary>
    /// Содержимое элемента управления: текст и значение
    /// </summary>
    public class ControlContent {
        #region Поля

        private string m_text;
        private object m_value;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Leaves the text and the value null until they are set through the properties.
        /// </summary>
        public ControlContent() {
        }

        /// <summary>
        /// Stores both arguments as given, with no checks, so either may be null.
        /// </summary>
        public ControlContent(string text, object value) {
            m_text = text;
            m_value = value;
        }

        #endregion

        #region Свойства

        /// <summary>
        /// Отображаемый текст
        /// </summary>
        public string Text {
            get { return m_text; }
            set { m_text = value; }
        }

        /// <summary>
        /// Значение
        /// </summary>
        public object Value {
            get { return m_value; }
            set { m_value = value; }
        }

        #endregion
    }
}
