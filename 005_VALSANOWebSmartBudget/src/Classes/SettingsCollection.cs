using System.Collections.Generic;

namespace VALSANO.Web.SmartBudget.Classes {
    /// <summary>
    /// Настройки схемы документа по кодам
    /// </summary>
    public class SettingsCollection {
        #region Поля

        private readonly Dictionary<string, Setting> m_settings = new Dictionary<string, Setting>();

        #endregion

        #region Методы

        /// <summary>
        /// Добавляет настройку (или заменяет настройку с тем же кодом)
        /// </summary>
        public void Add(string code, string name, string value) {
            m_settings[code] = new Setting(code, name, value);
        }

        public bool Contains(string code) {
            return m_settings.ContainsKey(code);
        }

        public Setting this[string code] {
            get { return m_settings[code]; }
        }

        /// <summary>
        /// Заменяет настройки настройками другой коллекции
        /// </summary>
        public void Refresh(SettingsCollection settings) {
            m_settings.Clear();
            foreach (KeyValuePair<string, Setting> pair in settings.m_settings)
                m_settings.Add(pair.Key, pair.Value);
        }

        #endregion
    }
}
