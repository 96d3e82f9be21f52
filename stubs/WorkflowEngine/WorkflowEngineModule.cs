// Stands in for the workflow engine service's own schedule (see WorkflowEngine.cs): after each request that carries a
// session, the tenant's pending workflow events are run and the condition triggers are checked against the records
// created or updated since the engine's last pass began reading, and the escalation clocks of those records are updated
// and checked for breaches (EscalationEngine.cs), once at a time per tenant. On its own clock, every half minute from the
// tenant's first such request, it runs the workflows whose schedule entry came due since its last tick. Like the farm's
// service, the passes run for the tenant as its internal login (InternalServices, the tenant's administrator role), not as
// the user of the request that just ended. Registered in web.config.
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
		private static readonly ConcurrentDictionary<string, DateTime> LastTick = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
		private static readonly ConcurrentDictionary<string, Timer> Clocks = new ConcurrentDictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);
		private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);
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
			var tenant = request == null || string.IsNullOrEmpty(request.SessionId()) ? null : request.ApplicationID();
			if (string.IsNullOrEmpty(tenant))
			{
				return;
			}

			// a request's saves are stamped before they commit: the next pass reads from the start of each request that ended
			var begun = httpContext.Timestamp.ToUniversalTime();
			LastPass.AddOrUpdate(tenant, begun, (t, s) => s < begun ? s : begun);
			var gate = Locks.GetOrAdd(tenant, t => new object());
			if (!Monitor.TryEnter(gate))
			{
				return;
			}
			try
			{
				if (!Clocks.ContainsKey(tenant))
				{
					LastTick[tenant] = DateTime.UtcNow;
					Clocks[tenant] = new Timer(t => Scheduled((string)t), tenant, Tick, Tick);
				}
				var session = new SaaS.WebUI.SessionContext(Internal(tenant), request as SaaS.WebUI.SessionContext);
				// the next pass reads from the time this one starts reading, so that a record committed while it runs is seen then
				var start = DateTime.UtcNow;
				var since = LastPass[tenant];
				while (!LastPass.TryUpdate(tenant, start, since))
				{
					since = LastPass[tenant];
				}
				WorkflowEngine.RaiseTriggerEvents(session, since);
				WorkflowEngine.ProcessEvents(session);
				EscalationEngine.Pass(session, since, DateTime.UtcNow);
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

		private static void Scheduled(string tenant)
		{
			var gate = Locks.GetOrAdd(tenant, t => new object());
			if (!Monitor.TryEnter(gate))
			{
				return;
			}
			try
			{
				var now = DateTime.UtcNow;
				WorkflowEngine.RunScheduled(new SaaS.WebUI.SessionContext(Internal(tenant)), LastTick[tenant], now);
				LastTick[tenant] = now;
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

		internal static SessionInfo Internal(string tenant)
		{
			SessionInfo info;
			if (!Sessions.TryGetValue(tenant, out info) || info.NeedRenew)
			{
				Sessions[tenant] = info = SaaS.WebUI.Management.ManagementInstance.AuthenticateAPI(tenant, false);
			}
			return info;
		}
	}
}
