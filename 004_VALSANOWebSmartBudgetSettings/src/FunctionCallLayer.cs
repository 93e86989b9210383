/*
 * Wraps two caller-supplied delegates as an IGetAbleObject, so code can offer direct and
 * web-service loading without a class of its own. LoadDirect and LoadFromWebService simply invoke
 * them.
 */
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Interfaces;

namespace VALSANO.Web.SmartBudget.Settings
{
	public class FunctionCallLayer : IGetAbleObject
	{
		private readonly SettingsManagerParams settingsParams = null;
		public delegate ServerResult getDelegate();
		private readonly getDelegate getDirect;
		private readonly getDelegate getFromService;
		/// <summary>
		/// Borrows the connection parameters of an existing object, while the other constructor
		/// creates a fresh set.
		/// </summary>
		public FunctionCallLayer(IGetAbleObject getObj,getDelegate direct, getDelegate service)
		{
			settingsParams = getObj.ManagerParams;
			getDirect = direct;
			getFromService = service;
		}
		public FunctionCallLayer(getDelegate direct, getDelegate service)
		{
            settingsParams = DocumentSettingsCommon.CreateSettingsManagerParams();
			getDirect = direct;
			getFromService = service;
		}

		public ServerResult LoadDirect()
		{
			return getDirect();
		}

		public ServerResult LoadFromWebService()
		{
			return getFromService();
		}

		public SettingsManagerParams ManagerParams
		{
			get { return settingsParams; }
		}
	}
}
