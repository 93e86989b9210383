using System;
using System.Data;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes {
    /// <summary>
    /// Связь таблицы документа: строка таблицы alias, описывающая одну таблицу значений
    /// </summary>
    public class Relation {
        #region Константы

        // Колонки таблицы alias
        private const string CHILD_TABLE = "CHILD_TABLE";
        private const string PARENT_TABLE = "PARENT_TABLE";
        private const string PARENT_FIELD = "PARENT_FIELD";
        private const string CHILD_FIELD = "CHILD_FIELD";
        private const string KEY_FIELD = "KEY_FIELD";
        private const string TABLE_TYPE = "TABLE_TYPE";

        #endregion

        #region Конструкторы

        /// <summary>
        /// Связь по строке таблицы alias
        /// </summary>
        public Relation(DataRow aliasRow) {
            ChildTable = GetText(aliasRow, CHILD_TABLE);
            ParentTable = GetText(aliasRow, PARENT_TABLE);
            ParentField = GetText(aliasRow, PARENT_FIELD);
            ChildField = GetText(aliasRow, CHILD_FIELD);
            KeyField = GetText(aliasRow, KEY_FIELD);
            int tableType;
            if (Int32.TryParse(GetText(aliasRow, TABLE_TYPE), out tableType)) {
                TableType = tableType;
            }
        }

        #endregion

        #region Свойства

        /// <summary>
        /// Таблица документа, которую описывает связь
        /// </summary>
        public string ChildTable { get; set; }
        /// <summary>
        /// Поле таблицы, ссылающееся на родительскую таблицу
        /// </summary>
        public string ChildField { get; set; }
        /// <summary>
        /// Родительская таблица
        /// </summary>
        public string ParentTable { get; set; }
        /// <summary>
        /// Поле родительской таблицы, на которое ссылается ChildField
        /// </summary>
        public string ParentField { get; set; }
        /// <summary>
        /// Ключевое поле таблицы
        /// </summary>
        public string KeyField { get; set; }
        /// <summary>
        /// Тип таблицы (см. TableType)
        /// </summary>
        public int TableType { get; set; }

        /// <summary>
        /// Ключевое поле задано
        /// </summary>
        public bool KeyFieldDefined {
            get { return !Misc.IsStringEmpty(KeyField); }
        }

        /// <summary>
        /// Связь с родительской таблицей не задана
        /// </summary>
        public bool IsEmpty {
            get { return Misc.IsStringEmpty(ParentTable) || Misc.IsStringEmpty(ParentField) || Misc.IsStringEmpty(ChildField); }
        }

        #endregion

        #region Методы

        private static string GetText(DataRow row, string column) {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return null;
            return row[column].ToString().Trim();
        }

        #endregion
    }
}
