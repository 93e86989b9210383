/*
 * Contract with a single Execute method that takes an object array and returns an object.
 */
namespace VALSANO.Web.SmartBudget.KSBase {
    public interface IPluginInterface {
        object Execute(object[] callParameters);
    }
}
