/*
 * TicketClassificationController only declares fields resolved from the shared Autofac container.
 * GetJwtTokenBuilder implements ICacheItemBuilder, so a cache can produce its item by asking the
 * resolved Integration for a JWT string.
 */
using Autofac;
using HEAT.Cache;
using Newtonsoft.Json;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.ServiceAPI;
using ServiceManager.Logging;
using ServiceManager.Logging.Counters;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Web.Http;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class TicketClassificationController : ApiController
    {
        /// <summary>
        /// The container is static and shared by all instances, while each instance resolves its
        /// own Integration through the field initializer.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        public ITicketClassificationHelper _ticketClasiificationDataHelper = container.Resolve<ITicketClassificationHelper>();
        public Integration integration = container.Resolve<Integration>();
        private LogAccess _logAccess = new LogAccess();
        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();


    }
    public class GetJwtTokenBuilder : ICacheItemBuilder
    {
        public static IContainer container = IoCBuilder.GetContainer();
        public Integration integration = container.Resolve<Integration>();

        private string GetJwtToken()
        {
            return integration.GetJwtToken();
        }

        public T Build<T>()
        {
            // The token string is converted to T, so T must be string or a type convertible from a
            // string. Otherwise Convert.ChangeType throws.
            return (T)Convert.ChangeType(GetJwtToken(), typeof(T));
        }
    }
}
