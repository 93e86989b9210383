/*
 * Declares two toolbar kinds, MainMenu and ToolBar, with implicit values 0 and 1.
 */
namespace VALSANO.Web.SmartBudget.Classes {
    public enum UToolbarType {
        MainMenu,
        ToolBar
    }
}
