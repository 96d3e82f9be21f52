/*
 * Web service methods that let a caller with a valid session read tenant rollup performance
 * counters, and read or switch capture of database performance counters. Each method first
 * resolves the session key to a context, then asks HasAccess, which grants access only when the
 * tenant's configuration exists and is marked as a config database. If access is denied, a method
 * returns null or false rather than throwing. Any exception is logged with the application id,
 * when a context was resolved, and then rethrown to the SOAP exception handling.
 */
namespace SaaS.WebUI.PerfMon
{
	using System;
	using System.Web;
	using System.Web.Services;
	using static Logging.Counters.RollupTenantCounter;
	using SaaS.WebUI.Exceptions;
	using DataLayer;
	using CentralConfig.Contract;
	using SaaS.WebUI.ServiceAPI;
	using SaaS.WebUI.Context;
	using SaaS.WebUI.Management;
	using ServiceManager.Logging;
	using System.Text;

	[WebService(Namespace = "SaaS.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[System.Web.Script.Services.ScriptService]
	public class PerfCounter : ServiceAPIBase
	{
		[WebMethod]
		[ExceptionHandlingSoapExtension]
		public TenantCounter[] GetAllRollupCounters(string sessionKey)
		{
			ISessionContext context = null;
			try
			{
				context = this.GetContext(sessionKey);
				if (!HasAccess(context))
				{
					return null;
				}
				// Both the all-counters and tenant methods pass their arguments straight to the
				// matching GetCounters overload. The other lookups differ only in which overload
				// they call.
				return global::Logging.Counters.RollupTenantCounter.GetCounters(0);
			}
			catch (Exception xx)
			{
				// The context is still null if GetContext threw, so the log entry then carries no
				// application id.
				_logger.LogError(SubSystemID.SERVICE_API, this.GetLoggingContext(context != null ? context.ApplicationID() : null), xx);
				throw;
			}
		}

		[WebMethod]
		[ExceptionHandlingSoapExtension]
		public TenantCounter[] GetHourlyRollupCounters(string sessionKey, int hourTime)
		{
			ISessionContext context = null;
			try
			{
				context = this.GetContext(sessionKey);
				if (!HasAccess(context))
				{
					return null;
				}
				return global::Logging.Counters.RollupTenantCounter.GetCounters(hourTime);
			}
			catch (Exception xx)
			{
				_logger.LogError(SubSystemID.SERVICE_API, this.GetLoggingContext(context != null ? context.ApplicationID() : null), xx);
				throw;
			}
		}

		[WebMethod]
		[ExceptionHandlingSoapExtension]
		public TenantCounter[] GetTenantRollupCounters(string sessionKey, string tenantId)
		{
			ISessionContext context = null;
			try
			{
				context = this.GetContext(sessionKey);
				if (!HasAccess(context))
				{
					return null;
				}
				return global::Logging.Counters.RollupTenantCounter.GetCounters(tenantId);
			}
			catch (Exception xx)
			{
				_logger.LogError(SubSystemID.SERVICE_API, this.GetLoggingContext(context != null ? context.ApplicationID() : null), xx);
				throw;
			}
		}

		[WebMethod]
		[ExceptionHandlingSoapExtension]
		public TenantCounter[] GetTenantHourlyRollupCounters(string sessionKey, string tenantId, int hourTime)
		{
			ISessionContext context = null;
			try
			{
				context = this.GetContext(sessionKey);
				if (!HasAccess(context))
				{
					return null;
				}
				return global::Logging.Counters.RollupTenantCounter.GetCounters(hourTime, tenantId);
			}
			catch (Exception xx)
			{
				_logger.LogError(SubSystemID.SERVICE_API, this.GetLoggingContext(context != null ? context.ApplicationID() : null), xx);
				throw;
			}
		}


		[WebMethod]
		[ExceptionHandlingSoapExtension]
		public bool IsCaptureDbPerformanceCountersEnabled(string sessionKey)
		{
			ISessionContext context = null;
			try
			{
				context = this.GetContext(sessionKey);
				if (!HasAccess(context))
				{
					// A false return here means either that access was denied or that capture is
					// off. Callers cannot tell the two apart.
					return false;
				}
				return Connection.CaptureDbPerformanceCounters;
			}
			catch (Exception xx)
			{
				_logger.LogError(SubSystemID.SERVICE_API, this.GetLoggingContext(context != null ? context.ApplicationID() : null), xx);
				throw;
			}
		}

		[WebMethod]
		[ExceptionHandlingSoapExtension]
		public bool SetCaptureDbPerformanceCounters(string sessionKey, bool enabled)
		{
			ISessionContext context = null;
			try
			{
				context = this.GetContext(sessionKey);
				if (!HasAccess(context))
				{
					// A denied caller gets false and the setting stays unchanged.
					return false;
				}
				// Returns the previous value so the caller can restore it. For example, if capture
				// was on and enabled is false, capture is turned off and true is returned.
				bool orig = Connection.CaptureDbPerformanceCounters;
				Connection.CaptureDbPerformanceCounters = enabled;
				return orig;
			}
			catch (Exception xx)
			{
				_logger.LogError(SubSystemID.SERVICE_API, this.GetLoggingContext(context != null ? context.ApplicationID() : null), xx);
				throw;
			}
		}


		protected SessionContext GetContext(string sessionKey)
		{
			Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
			// An invalid session gives a null SessionInfo and so a null context. HasAccess then
			// rejects that null context.
			SessionInfo sessionInfo = ManagementInstance.ValidateSession(sessionKey, true);
			return ((sessionInfo == null) ? null : new SessionContext(sessionInfo, httpContext));
		}

		private static bool HasAccess(ISessionContext sessionContext)
		{
			if (sessionContext == null)
			{
				return false;
			}
			TenantConfig config = ManagementInstance.GetConfiguration(sessionContext.ApplicationID());
			// A tenant with no configuration is denied as well.
			return config != null && config.IsConfigDB;
		}

		private LogAccess _logger = new LogAccess();
	}
}
