// Stands in for the workflow engine service's own schedule (see WorkflowEngine.cs): after each request that carries a
// session, the tenant's pending workflow events are run and the condition triggers are checked against the records
// created or updated since the engine's last pass, and the escalation clocks of those records are brought up to date
// and checked for breaches (EscalationEngine.cs), once at a time per tenant. Registered in web.config.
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
			var session = httpContext == null ? null : httpContext.Items[SaaS.WebUI.ContextConst.SessionContext] as ISessionContext;
			var tenant = session == null ? null : session.ApplicationID();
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
