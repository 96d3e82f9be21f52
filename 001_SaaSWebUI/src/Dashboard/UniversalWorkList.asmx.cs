/*
 * Script-callable web service that hands tenant authentication and materialized view
 * synchronization to their controllers, passing along the SessionContext held by its AppWebService
 * base.
 */
using System.Collections.Generic;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Dashboard
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class UniversalWorkListService : AppWebService
    {
        public UniversalWorkListService()
        {
        }

        /// <summary>
        /// This constructor will only be used when the test framework is being authenticated with specific HttpContext details
        /// </summary>
        public UniversalWorkListService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) {}

        [WebMethod]
        public UwlAuthenticationResult AuthenticateTenants(List<Dictionary<string, string>> configList)
        {
            // Passes null as the second argument with the caller's config list; the result
            // separates entries into Success session keys and Failure messages.
            return UniversalWorkListController.GetTenantsDictionary(SessionContext, null,configList);
        }

        [WebMethod(EnableSession = false, Description = "Builds materialized view part.")]
        public string SynchronizeViewPart(string viewRef, string viewPartName)
        {
            // The session check is made with 500 before any view part is built; EnableSession =
            // false only turns off ASP.NET session state here.
            SessionAssert(500);
            return MaterializedViewDesignController.SynchronizeViewPart(SessionContext, viewRef, viewPartName);
        }
    }
}
