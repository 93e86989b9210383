/*
 * Holds three strings (code, name and value), set once in the constructor and exposed through
 * read-only properties with no setters.
 */
namespace VALSANO.Web.SmartBudget.Classes {
    public class Setting {
        #region Поля

        private readonly string m_Code;
        private readonly string m_Name;
        private readonly string m_Value;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Stores the arguments as given with no checks, so null or empty values pass through
        /// unchanged to the properties.
        /// </summary>
        public Setting(string code, string name, string value) {
            m_Code = code;
            m_Name = name;
            m_Value = value;
        }

        #endregion

        #region Свойства

        public string Code {
            get { return m_Code; }
        }

        public string Name {
            get { return m_Name; }
        }

        public string Value {
            get { return m_Value; }
        }

        #endregion
    }
}
