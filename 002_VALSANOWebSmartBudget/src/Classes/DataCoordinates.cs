/*
 * Holds three strings, a data field, a key field and an alias, set once in the constructor and
 * exposed read-only through the interface properties.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
    public class DataCoordinates : Interfaces.IDataCoordinates
    {
        public string Alias
        {
            get { return m_alias; }
        }

        public string FieldKey
        {
            get { return m_fieldKey; }
        }

        public string FieldData
        {
            get { return m_fieldData; }
        }

        /// <summary>
        /// Arguments come in the order data, key, alias, which is not the order of the properties
        /// above, so callers must pass them in this order.
        /// </summary>
        public DataCoordinates(string fieldData, string fieldKey, string alias)
        {
            m_fieldData = fieldData;
            m_fieldKey = fieldKey;
            m_alias = alias;
        }

        private readonly string m_alias;
        private readonly string m_fieldKey;
        private readonly string m_fieldData;
    }
}
