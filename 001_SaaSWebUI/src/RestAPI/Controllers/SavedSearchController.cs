/*
 * Declares a validation-filtered API controller that holds a common service API helper resolved
 * from a shared Autofac container; it defines no actions of its own.
 */
using System.Net.Http;
using System.Web.Http;
using Autofac;
using AppServerProvider;
using DataLayer;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Extensions;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using SaaS.Shared.Constants;
using ServiceManager.CentralConfig.Contract;
using SaaS.WebUI.RestAPI.RateLimit;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [ValidationFilter]
    public class SavedSearchController : ApiController
    {
        public ICommonServiceAPI serviceAPIHelper = container.Resolve<ICommonServiceAPI>();

        /// <summary>
        /// Static, so it is initialized with the type, before the instance field above resolves
        /// from it.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
    }
}
