/*
 * Four outcome values; None comes first, so it is the default value 0.
 */
namespace VALSANO.Web.SmartBudget.KSBase {
    public enum OperationResult {
        None,
        Canceled,
        Error,
        Success,
    }
}
