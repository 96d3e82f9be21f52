/*
 * Serves a fixed-text test method over SOAP, and a method that rewrites the application's
 * Web.config with a new integration service host name. That rewrite is allowed only for requests
 * that ReportingAPIController accepts as trusted, and it can optionally restart IIS.
 */
using System;
using System.Web;
using System.Web.Services;
using Platform.Business;

namespace SaaS.WebUI.ServiceAPI.SCW
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class IntegrationService : System.Web.Services.WebService
    {
        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public void UpdateIntegrationServiceAddress(string HostName, bool restartIIS)
        {
            // A request that is not trusted gets a plain Exception, so nothing is written to the
            // configuration.
            if (!ReportingAPIController.IsTrustedRequest(System.Web.HttpContext.Current.Request))
                throw new Exception("Access to to API is denied");

            // The path is the application's root directory followed by "Web.config".
            SCWServiceAPI.ConfigureAppServerForIntegrationService(HttpRuntime.AppDomainAppPath + "Web.config", HostName, restartIIS);
        }
    }
}
