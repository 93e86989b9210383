/*
 * Delegate type that receives a sender and an OperationResult and returns nothing.
 */
namespace VALSANO.Web.SmartBudget.KSBase {
    public delegate void AsyncCompletedHandler(object sender, OperationResult result);
}
