/*
 * Lets a caller end a session of the current tenant by id, then drops that session's entry from
 * the shared cache and logs the outcome.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Services;
using HEAT.Cache;
using ServiceManager.Logging;
using CentralConfig.Contract;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.Services
{
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	public class SessionManager : AppWebService
	{
		private static readonly LogAccess _logger = new LogAccess();
	    public SessionManager()
		{
		}

		public SessionManager(Microsoft.AspNetCore.Http.HttpContext httpContext)
		    : base(httpContext)
		{
		}
        
		[WebMethod]
		public void TerminateSession(string tSessionId)
		{
			bool isTerminating = false;
			// An empty or null id skips termination and leaves isTerminating false.
			if (!string.IsNullOrEmpty(tSessionId))
			{
				// The cache entry is removed only when the configuration service reports that
				// termination is happening.
				isTerminating = ServiceFactory.GetService<IConfigServiceAPI>().TerminateSession(SessionContext.ApplicationID(), tSessionId);
				if (isTerminating)
				{
					try
					{
						HeatCacheController.Cache.Delete(HeatCacheKeyFactory.GetUserSessionKey(SessionContext.ApplicationID(), tSessionId));
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception e)
					{
						// Cache errors are logged with the caller's host address and do not fail
						// the call.
						_logger.LogError(SubSystemID.License, LoggingContext.FromSessionContext(SessionContext), e, "Cache reset notification failed.", HttpContext.Current.Request.UserHostAddress);
					}
				}
			}
		    // Logged for every call, including empty ids; an Exception object carries the message
		    // text.
		    _logger.LogDebug(SubSystemID.Unknown, LoggingContext.FromSessionContext(SessionContext), new Exception($"TerminateSession: TenantId:{SessionContext.ApplicationID()} Session:{tSessionId} IsTerminated:{isTerminating}"));


		}

	}
}
