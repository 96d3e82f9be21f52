// Stands in for the integration service's own schedule (see IntegrationServiceStandIn.cs): on its own clock, every ten
// seconds from the first request of a tenant that carries a session, it queues a run of each integration whose mapped
// schedule entry came due since its last tick (due as the workflow engine stand-in decides it) and runs the tenant's
// queued integrations, once at a time per tenant. Like the farm's service, it runs for the tenant as its internal login
// (the workflow engine stand-in's). Registered in web.config.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Web;
using DataLayer;
using ServiceManager.Logging;

namespace IntegrationHostStandIn
{
    public class IntegrationServiceModule : IHttpModule
    {
        private static readonly ConcurrentDictionary<string, DateTime> LastTick = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, Timer> Clocks = new ConcurrentDictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);
        private static readonly LogAccess Logger = new LogAccess();

        public void Init(HttpApplication context)
        {
            context.PostRequestHandlerExecute += (sender, e) => Start(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void Start(HttpContext httpContext)
        {
            var request = httpContext == null ? null : httpContext.Items[SaaS.WebUI.ContextConst.SessionContext] as ISessionContext;
            var tenant = request == null || string.IsNullOrEmpty(request.SessionId()) ? null : request.ApplicationID();
            if (string.IsNullOrEmpty(tenant) || Clocks.ContainsKey(tenant))
            {
                return;
            }
            LastTick.TryAdd(tenant, DateTime.UtcNow);
            var clock = new Timer(t => Scheduled((string)t), tenant, Timeout.Infinite, Timeout.Infinite);
            if (Clocks.TryAdd(tenant, clock))
            {
                clock.Change(Tick, Tick);
            }
            else
            {
                clock.Dispose();
            }
        }

        private static void Scheduled(string tenant)
        {
            var clock = Clocks[tenant];
            if (!Monitor.TryEnter(clock))
            {
                return;
            }
            try
            {
                var now = DateTime.UtcNow;
                var session = new SaaS.WebUI.SessionContext(WorkflowEngineStandIn.WorkflowEngineModule.Internal(tenant));
                IntegrationServiceStandIn.QueueScheduled(session, LastTick[tenant], now);
                LastTick[tenant] = now;
                IntegrationServiceStandIn.RunQueued(session);
            }
            catch (Exception ex)
            {
                Logger.LogError(SubSystemID.INTEGRATION, new LoggingContext(tenant), ex);
            }
            finally
            {
                Monitor.Exit(clock);
            }
        }
    }
}
