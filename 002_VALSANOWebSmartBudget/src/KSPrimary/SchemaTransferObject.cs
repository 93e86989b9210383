using System;
using System.Data;

namespace VALSANO.Web.SmartBudget.KSPrimary
{
    /// <summary>
    /// Схема объекта (документа, справочника) для передачи с сервиса на клиент и хранения в кэше
    /// </summary>
    [Serializable]
    public class SchemaTransferObject
    {
        #region Properties

        /// <summary>
        /// Свойства объекта: первая таблица, строка 0 - LINK, CODE, NAME
        /// </summary>
        public DataSet ObjectProperties
        {
            get { return m_objectProperties; }
            set { m_objectProperties = value; }
        }

        /// <summary>
        /// Поля объекта: 0 - поля списка, 1 - поля редактирования, таблица property - PROP_CODE, VALUE
        /// </summary>
        public DataSet ObjectFields
        {
            get { return m_objectFields; }
            set { m_objectFields = value; }
        }

        /// <summary>
        /// Пустые таблицы значений документа: alias, hdr, таблицы строк
        /// </summary>
        public DataSet DocumentValues
        {
            get { return m_documentValues; }
            set { m_documentValues = value; }
        }

        /// <summary>
        /// Схемы таблиц значений в том же порядке: ColumnName, ColumnSize, ProviderType
        /// </summary>
        public DataSet SchemaTables
        {
            get { return m_schemaTables; }
            set { m_schemaTables = value; }
        }

        #endregion

        #region Fields

        private DataSet m_objectProperties;
        private DataSet m_objectFields;
        private DataSet m_documentValues;
        private DataSet m_schemaTables;

        #endregion
    }
}
