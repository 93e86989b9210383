/*
 * Read-only contract of a document schema: its object and form properties, table and value
 * layouts, settings and editable fields, plus ManagerParams, the same kind of loading parameters
 * that ObjectManager works with.
 */
using System.Data;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Interfaces {
    /// <summary>
    /// Схема документа
    /// </summary>
    public interface IDocumentSchema {
        ObjectProperties ObjectProperties { get; }
        PropertiesOfForm Properties { get; }
        TableSchemaCollection TableSchemas { get; }
        SettingsCollection SettingsCollection { get; }
        string CloseCode { get; }
        string ObjectClass { get; }
        DataTable EditFields { get; }
        DataSet ValuesSchema { get; }
        short ObjectAccess { get; }
        ObjectManagerParams ManagerParams { get; }
    }
}
