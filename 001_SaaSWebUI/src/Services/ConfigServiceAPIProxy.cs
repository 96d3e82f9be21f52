/*
 * Exposes two administrative SOAP web methods: one requests a one-time password for a user and the
 * other resets cached data for a tenant. Both check the session first. The password request also
 * requires admin rights, while the cache reset requires that the caller's own active tenant be a
 * config database. Each constructor resolves the config service from the service factory, and the
 * cache reset uses it for the tenant lookup.
 */
namespace SaaS.WebUI.Services
{
	using System.Web.Services;
	using CentralConfig.Contract;
	using DataLayer.Security;
	using HEAT.Cache;
	using Exceptions;
	using global::SaaS.Exceptions;
	using ServiceManager.ElasticSearch;
	using ServiceManager.Logging;
	using ServiceManager.Service.Common;
	using Shared;
	using Shared.Utility;
	using Microsoft.AspNetCore.Http;

	/// <summary>
	/// Summary description for ConfigServiceAPIProxy
	/// </summary>
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[System.ComponentModel.ToolboxItem(false)]
	public class ConfigServiceAPIProxy : global::SaaS.WebUI.Services.AppWebService
	{

		private IConfigServiceAPI configServiceAPI;

		public ConfigServiceAPIProxy()
		{
			configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
		}

		public ConfigServiceAPIProxy(HttpContext httpContext) : base(httpContext)
		{
			configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
		}
		
		/// <summary>
		/// Raised when the one-time password request returns any status other than Success.
		/// </summary>
		[System.Serializable]
		public sealed class PasswordResetException : ExceptionBase
		{
			public PasswordResetException()
			{
			}

			public PasswordResetException(ExceptionMessage message)
				: base(message)
			{
			}

			public PasswordResetException(ExceptionMessage message, System.Exception innerException)
				: base(message, innerException)
			{
			}

			public PasswordResetException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
				: base(info, context)
			{
			}
		}

		[WebMethod]
		public void OneTimePasswordRequest(string userName, string email)
		{
			this.SessionAssert();
			this.AdminRightsAssert();

			// Every non-Success status maps to the same exception, whose text names the email
			// setup whatever the status was; the status itself is passed along with the message.
			OneTimePasswordRequestStatus status = SecurityController.OneTimePasswordRequest(userName, email, this.SessionContext.ApplicationID(), this.SessionContext);
			if (status != OneTimePasswordRequestStatus.Success)
			{
				throw new PasswordResetException(S._E("Outgoing email is not configured properly.Please contact the system Administrator.", status));
			}
		}

		[WebMethod( Description = "Resets given tenant cache", EnableSession = false )]
		public bool ResetTenantCache(string cacheResetType, string tenantId)
		{
			LogAccess logger = new LogAccess();
			
			this.SessionAssert();

			// The search cache is cleared before the tenant privilege check below runs.
			SearchAPI.ClearCache();

			var activeTenant = configServiceAPI.GetActiveTenantById(this.SessionContext.ApplicationID());
			// The tenant is looked up by the caller's application ID, not by the tenantId
			// argument.
			if (activeTenant == null || !activeTenant.IsConfigDB)
			{
				SendError(403, S._S("You do not have privileges!"));
			}

			try
			{
				// "Tenant" drops all cache items and cached web service proxies for that tenant,
				// and "PureValidationLists" drops only that item type. Any other value resets
				// nothing but still logs success and returns true.
				switch (cacheResetType)
				{
					case "Tenant":
						HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(tenantId) });
						ScriptActionAPI.Web.WebServiceProxyClient.ClearCachedProxies(tenantId);
						break;
					case "PureValidationLists":
						HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(tenantId, HeatCacheItemType.PureValidationList) });
						break;
				}

				logger.LogInfo(SubSystemID.SystemInfo,
					LoggingContext.FromSessionContext(this.SessionContext), S._S("Cache items for {0} have been deleted. Cache reset type: {1}",
					tenantId, cacheResetType));
			}
			catch (System.Exception ex)
			{
				// Failures from the reset or from the success log are logged and reported as false
				// instead of propagating.
				logger.LogError(SubSystemID.SystemInfo, LoggingContext.FromSessionContext(this.SessionContext), ex, S._S("Error during cache reset operation."));
				return false;
			}

			return true;
		}
	}
}
