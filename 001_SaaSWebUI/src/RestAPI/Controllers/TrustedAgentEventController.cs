/*
 * The controller reads the TrustedAgentService_Endpoint app setting in its constructor and builds
 * an integration helper for that URL. GetEvents passes the paging values to the helper and turns
 * its result into an HTTP response. A null result is logged and becomes ISM_5000. A NoContent
 * status becomes an empty 204. Any other result has its JSON content parsed and relayed with the
 * status the helper reported.
 */
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Model.ExtensionsModel;
using SaaS.WebUI.RestAPI.Utilities;
using SaaS.Shared.Configuration;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Web.Http;
using SaaS.WebUI.RestAPI.Interfaces;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class TrustedAgentEventController : ApiController
    {
        private ITrustedAgentedIntegrationHelper _trustedAgentEventIntegrationHelper;
        private string _serviceUrl;
        private const string SERVICE_URL_KEY = "TrustedAgentService_Endpoint";
        private readonly LogAccess _logAccess = new LogAccess();

        /// <summary>
        /// Web API creates a controller per request, so the setting is read and a new helper is
        /// built for each request.
        /// </summary>
        public TrustedAgentEventController()
        {
            IConfigurationManager config = new StaticConfigurationManagerWrapper();
            _serviceUrl = config.AppSettings[SERVICE_URL_KEY];
            _trustedAgentEventIntegrationHelper = new TrustedAgentedIntegrationHelper(_serviceUrl);
        }

        [HttpGet]
        [Route("api/rest/TrustedAgentEvent")]
        public IHttpActionResult GetEvents(int pageNumber, int pageSize)
        {
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                // The page number and page size are passed on unchanged, with no range checks
                // here.
                var result = _trustedAgentEventIntegrationHelper.GetTrustedAgentsEvent(sessionContext, pageNumber, pageSize);

                if (result == null)
                {
                    _logAccess.LogError("APP-EVENT-001", SubSystemID.AGENTINSTALL,
                        LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), "TALdapController - Exception Occurred While Getting TrustedAgent Events. Api responded with null.");
                    return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to fetch status.Check logs for more details" }).response;
                }
                if (result.status == HttpStatusCode.NoContent)
                {
                    // A bare 204 is returned because there is no content to parse.
                    return ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }
                // Deserializing to object yields an untyped JSON token tree, so the upstream JSON
                // shape passes through without a model class.
                var res = JsonConvert.DeserializeObject<object>(result.content);

                // The upstream status is copied, so a non-success status from the helper reaches
                // the caller with its parsed body.
                var finalResponse = Request.CreateResponse(result.status, res);
                return ResponseMessage(finalResponse);
                
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-EVENT-001", SubSystemID.AGENTINSTALL,
                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), ex, "TALdapController - Exception Occurred While Getting TrustedAgent Events.");
                // The exception message is added to the response text, unlike the null-result
                // branch.
                return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to fetch status.Check logs for more details. Exception : " + ex.Message }).response;

            }
        }

    }
}
