/*
 * Declares five tool kinds, implicitly numbered 0 to 4 in declaration order.
 */
namespace VALSANO.Web.SmartBudget.Classes {
    public enum UToolsType {
        Button,
        ToolbarPopup,
        MenuPopup,
        MDIWindowList,
        StateButton
    }
}
