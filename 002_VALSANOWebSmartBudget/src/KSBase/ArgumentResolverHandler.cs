/*
 * Delegate type taking an argument string, a pressed tool key and an argument array, and returning
 * an object.
 */
namespace VALSANO.Web.SmartBudget.KSBase {
    public delegate object ArgumentResolverHandler(string arg, string pressedToolKey, string[] args);
}
