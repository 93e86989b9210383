/*
 * Declares KSBase as an empty public class with no members.
 */
namespace VALSANO.Web.SmartBudget.KSCommon {
    public class KSBase {
    }
}
