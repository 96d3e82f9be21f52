/*
 * Returns the tenant's hub configuration as JSON to GET callers. Both actions hand a
 * result-building delegate to GetUnoLandscapeParameterJson. That method resolves the tenant id
 * from the request context and loads the tenant's landscape configuration. On either failure it
 * returns a success=false object with a message; otherwise it calls the delegate with the
 * landscape and tenant id.
 */
using DataLayer;
using DataLayer.ServiceBus;
using SaaS.WebUI.Context;
using ServiceManager.DataLayer.Contract;
using System;
using System.Web.Mvc;
using SaaS.WebUI.MVC.Helpers;
using HEAT.WebUI;
using HEAT.WebUI.Security;
using JsonReadWrite;
using Microsoft.AspNetCore.Http;
using ServiceManager.Logging;

namespace SaaS.WebUI.MVC.Controllers
{
    public class HubConfigController : Controller
    {
        private readonly IAccountService _accountService;
        public HubConfigController(IAccountService accountService)
        {
            _accountService = accountService;

        }
        [HttpGet]
        [Route("HubConfig")]
        public ActionResult HubConfig()
        {
         
            return Json(GetUnoLandscapeParameterJson((unoLandscape, tenantId) => new
            {
                success = true,
               
                IdsURI = "https://" + tenantId + "/OIDC",
                Hub_ClientId = tenantId + ".hub.client.desktop",
                Hub_WebResURI = unoLandscape.HubWebAppURI
            }),
            JsonRequestBehavior.AllowGet);
        }
        [HttpGet]
        public ActionResult HubWebAppURI()
        {
            return Json(GetUnoLandscapeParameterJson((unoLandscape, tenantId)
                => new
                {
                    success = true,
                    Hub_WebResURI = unoLandscape.HubWebAppURI
                }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The builder runs only after both lookups succeed, so it can rely on a non-null landscape
        /// and a non-empty tenant id.
        /// </summary>
        private object GetUnoLandscapeParameterJson(Func<IUnoLandscape, string, object> successObjectBuilder)
        {
            
            var _contextVariables =  ContextConverter.Convert(HttpContext.ApplicationInstance.Context);
            var tenantId = _accountService.GetContextTenantId(HttpContext.Items, _contextVariables);
            // Both a null and an empty tenant id stop here, before any configuration lookup.
            if(string.IsNullOrEmpty(tenantId))
                return new {success = false, message = "Unable to resolve tenantId"};

            var unoLandscape = UnoConfigProvider.Instance.GetUnoLandScapeConfigration(tenantId);
            if (unoLandscape == null)
                return new { success = false, message = "There is no UnoLandscape for tenant '" + tenantId + "'" };

            return successObjectBuilder(unoLandscape, tenantId);
        }

    }

}
