using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace VALSANO.Web.SmartBudget.Classes {
    /// <summary>
    /// Связи таблиц документа в порядке строк таблицы alias:
    /// связь с индексом i описывает таблицу значений с индексом i + 1
    /// </summary>
    public class RelationCollection : IEnumerable<Relation> {
        #region Поля

        private readonly List<Relation> m_relations = new List<Relation>();

        #endregion

        #region Конструкторы

        /// <summary>
        /// Связи по таблице alias (null - связей нет)
        /// </summary>
        public RelationCollection(DataTable aliasTable) {
            if (aliasTable == null) return;
            foreach (DataRow row in aliasTable.Rows) {
                if (row.RowState != DataRowState.Deleted) m_relations.Add(new Relation(row));
            }
        }

        #endregion

        #region Свойства

        /// <summary>
        /// Число связей
        /// </summary>
        public int Count {
            get { return m_relations.Count; }
        }

        /// <summary>
        /// Связь по номеру (с нуля)
        /// </summary>
        public Relation this[int index] {
            get { return m_relations[index]; }
        }

        /// <summary>
        /// Связь таблицы по ее имени (null - таблица не описана)
        /// </summary>
        public Relation this[string tableName] {
            get { return m_relations.Find(r => string.Equals(r.ChildTable, tableName, StringComparison.InvariantCultureIgnoreCase)); }
        }

        #endregion

        #region Методы

        /// <summary>
        /// Описана ли таблица
        /// </summary>
        public bool Contains(string tableName) {
            return this[tableName] != null;
        }

        public IEnumerator<Relation> GetEnumerator() {
            return m_relations.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #endregion
    }
}
