/*
 * An empty class whose only constructor does nothing.
 */
namespace VALSANO.Web.SmartBudget.KSCore
{
    public class KSCore
    {
        public KSCore()
        { }
    }
}
