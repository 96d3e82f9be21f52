/*
 * Proxies the client portal's engine hub connection requests to a trusted agent service. The
 * service endpoint, polling interval and polling limit come from app settings read in the
 * constructor. Toggling goes through the helper synchronously with the polling values, while the
 * status lookup awaits a GET built from the endpoint and a reference ID. Both actions log failures
 * under one error code with a trusted agent logging context, and answer null results or exceptions
 * with ISM_5000 custom error responses. Otherwise the service's own status code is passed through,
 * with its response as the body.
 */
using Autofac;
using DataLayer;
using Newtonsoft.Json;
using SaaS.Shared.Configuration;
using SaaS.Shared.Constants;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using ServiceManager.ServiceManagerCache.ManagerCacheProvider;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using static SaaS.Shared.Constants.Constants;

namespace SaaS.WebUI.RestAPI.Controllers
{   
    public class TAAuthController : ApiController
    {
        private ITAAuthHelper _taAuthHelper;
        private string _serviceUrl;
        private int _poolinginterval;
        private int _poolinglimit;
        private const string SERVICE_URL = "TrustedAgentService_Endpoint";
        private const string HTTP_PoolingInterval = "HTTP_PoolingInterval";
        private const string HTTP_PoolingLimit = "HTTP_PoolingLimit";
        private const string Error_code = "TA-AUTH-HELPER-0001";
        private readonly LogAccess _logAccess = new LogAccess();

        /// <summary>
        /// int.Parse throws if either polling setting is missing or not numeric, so in that case
        /// the controller cannot be created.
        /// </summary>
        public TAAuthController()
        {
            StaticConfigurationManagerWrapper configurationManager = new StaticConfigurationManagerWrapper();
            _serviceUrl = configurationManager.AppSettings[SERVICE_URL];
            _poolinginterval = int.Parse(configurationManager.AppSettings[HTTP_PoolingInterval]);
            _poolinglimit = int.Parse(configurationManager.AppSettings[HTTP_PoolingLimit]);
            _taAuthHelper = new TAAuthHelper(_serviceUrl);
        }

        [HttpPost]
        [Route("api/rest/auth/toggle")]
        public IHttpActionResult ToggleEngineHubConnection([FromBody] bool connState)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                //Call Engineroom Hub
                var processAuthResponse = _taAuthHelper.ToggleEngineHubConnection(sessionContext,
                    connState, _poolinginterval, _poolinglimit);
                // A null result is treated as a failure and logged without an exception object.
                if (processAuthResponse == null)
                {
                    _logAccess.LogError(Error_code, SubSystemIds.TrustedAgent, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), "TAAuthController - Exception Occurred While Toggling Hub Connection.");
                    return new CustomExceptionHandler("ISM_5000", "Unable to Process Toggle EngineHub Connection").response;
                }

                // A 204 from the helper is answered with an empty message instead of a serialized
                // response object.
                if (processAuthResponse.Status == HttpStatusCode.NoContent)
                {
                    return this.ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }

                // Any other status from the helper becomes the HTTP status, with the full response
                // object as the body.
                var resultMessage = Request.CreateResponse(processAuthResponse.Status, processAuthResponse);
                return this.ResponseMessage(resultMessage);

            }
            catch (Exception ex)
            {
                _logAccess.LogError(Error_code, SubSystemIds.TrustedAgent, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), ex, "TAAuthController - Exception Occurred While Toggling Hub Connection.");
                // The exception message is included in the error text returned to the caller.
                return new CustomExceptionHandler("ISM_5000",
                    $"Unable to toggle hub connection. Exception : {ex.Message}").response;
            }
        }

        [HttpGet]
        [Route("api/rest/auth/GetEngineAuthConnectionStatus/{refId}")]
        public async Task<IHttpActionResult> GetHubConnection(string refId)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // The reference ID is appended as the refId query value of the hub status path on
                // the configured endpoint.
                TrustedAgentResponse res = await _taAuthHelper.LoadAuthResponse(sessionContext,
                    _serviceUrl+ "/api/TrustedAgentHub/GetEngineAuthConnectionStatus?refId="+refId);
                if (res == null)
                {
                    // The reference ID is added to the logging context so the failed lookup can be
                    // traced.
                    _logAccess.LogError(Error_code, SubSystemIds.TrustedAgent, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), refId), "TAAuthController - Exception Occurred While Getting Hub Connection status.");
                    return new CustomExceptionHandler("ISM_5000", "Unable to Get Hub Connection status").response;

                }

                // The status field of the agent's response sets the HTTP status code.
                var resultMessage = Request.CreateResponse(res.status, res);
                return this.ResponseMessage(resultMessage);

            }
            catch (Exception ex)
            {
                _logAccess.LogError(Error_code, SubSystemIds.TrustedAgent, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), refId), ex, "TAAuthController - Exception Occurred While Getting Hub Connection status.");
                return new CustomExceptionHandler("ISM_5000",
                    $"Unable to Process Test Connection -Exception : {ex.Message}").response;
            }
        }                 

    }
}
