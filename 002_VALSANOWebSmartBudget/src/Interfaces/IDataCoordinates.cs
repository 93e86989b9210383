/*
 * Contract exposing three read-only strings: Alias, FieldKey and FieldData.
 */
namespace VALSANO.Web.SmartBudget.Interfaces {
    public interface IDataCoordinates {
        string Alias { get; }
        string FieldKey { get; }
        string FieldData { get; }
    }
}
