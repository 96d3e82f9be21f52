// Stands in for the workflow engine service's own schedule (see WorkflowEngine.cs): after each request that carries a
// session, the tenant's pending workflow events are run and the condition triggers are checked against the records
// created or updated since the engine's last pass, and the escalation clocks of those records are brought up to date
// and checked for breaches (EscalationEngine.cs), once at a time per tenant. Like the farm's service, the passes run for the
// tenant as its internal login (InternalServices, the tenant's administrator role), not as the user of the request that
// just ended. Registered in web.config.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Web;
using DataLayer;
using ServiceManager.Logging;

namespace WorkflowEngineStandIn
{
	public class WorkflowEngineModule : IHttpModule
	{
		private static readonly ConcurrentDictionary<string, DateTime> LastPass = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
		private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private static readonly ConcurrentDictionary<string, SessionInfo> Sessions = new ConcurrentDictionary<string, SessionInfo>(StringComparer.OrdinalIgnoreCase);
		private static readonly LogAccess Logger = new LogAccess();

		public void Init(HttpApplication context)
		{
			context.PostRequestHandlerExecute += (sender, e) => Pass(((HttpApplication)sender).Context);
		}

		public void Dispose()
		{
		}

		private static void Pass(HttpContext httpContext)
		{
			var request = httpContext == null ? null : httpContext.Items[SaaS.WebUI.ContextConst.SessionContext] as ISessionContext;
			var tenant = request == null ? null : request.ApplicationID();
			if (string.IsNullOrEmpty(tenant))
			{
				return;
			}

			var gate = Locks.GetOrAdd(tenant, t => new object());
			if (!Monitor.TryEnter(gate))
			{
				return;
			}
			try
			{
				SessionInfo info;
				if (!Sessions.TryGetValue(tenant, out info) || info.NeedRenew)
				{
					Sessions[tenant] = info = SaaS.WebUI.Management.ManagementInstance.AuthenticateAPI(tenant, false);
				}
				var session = new SaaS.WebUI.SessionContext(info, request as SaaS.WebUI.SessionContext);
				var since = LastPass.GetOrAdd(tenant, t => DateTime.UtcNow);
				WorkflowEngine.RaiseTriggerEvents(session, since);
				WorkflowEngine.ProcessEvents(session);
				EscalationEngine.Pass(session, since, DateTime.UtcNow);
				LastPass[tenant] = DateTime.UtcNow;
			}
			catch (Exception ex)
			{
				Logger.LogError(SubSystemID.WORKFLOW_MANAGEMENT, new LoggingContext(tenant), ex);
			}
			finally
			{
				Monitor.Exit(gate);
			}
		}
	}
}
