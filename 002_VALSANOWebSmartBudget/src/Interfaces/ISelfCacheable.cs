/*
 * Contract with two boolean queries, IsCached and IsForceDownload, and a SaveToCache operation.
 */
namespace VALSANO.Web.SmartBudget.Interfaces
{
	public interface ISelfCacheable
	{
		bool IsCached();
		bool IsForceDownload();
		void SaveToCache();
	}
}
