/*
 * Exposes REST endpoints that push, read, look up and update agent policies by forwarding each
 * call to an agent-policy integration helper bound to a configured service endpoint. Each action
 * takes the session context from the request properties, calls the helper, and relays the helper's
 * HTTP status and JSON content back to the caller. A null helper result or any exception becomes a
 * CustomExceptionHandler error result, and exceptions are also logged with the session's
 * application ID. An update that comes back with status OK also passes the returned content into
 * local LDAP configuration data.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using DataLayer;
using Newtonsoft.Json;
using SaaS.Shared.Configuration;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.RateLimit;
using ServiceManager.Logging;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class AgentPolicyController : ApiController
    {
        /// <summary>
        /// Set only in the constructor and used by every action; it builds the calls to the agent
        /// service and returns a TrustedAgentResponse, or null, for the action to translate.
        /// </summary>
        private IAgentPolicyIntegrationHelper _agentIntegrationHelper;
        private readonly LogAccess _logAccess = new LogAccess();
        private string _serviceUrl;
        /// <summary>
        /// Key of the app setting whose value is the endpoint handed to the integration helper.
        /// </summary>
        private const string SERVICE_URL = "TrustedAgentService_Endpoint";

        /// <summary>
        /// The endpoint is read each time a controller is constructed, and each instance builds its
        /// own helper around that value.
        /// </summary>
        public AgentPolicyController()
        {

            var configurationManagerWrapper = new StaticConfigurationManagerWrapper();
            _serviceUrl = configurationManagerWrapper.AppSettings[SERVICE_URL];
            _agentIntegrationHelper = new AgentPolicyIntegrationHelper(_serviceUrl);
        }

        /// <summary>
        /// POST api/rest/agentpolicy/push sends the LDAP settings from the body to the helper's
        /// create call. Null from the helper maps to ISM_5000, a 204 from the service is returned
        /// as an empty 204, and any other status is passed through with the service's JSON body.
        /// </summary>
        [HttpPost]
        [Route("api/rest/agentpolicy/push")]
        public IHttpActionResult AgentPolicyPush(LdapSettingsDto ldapSettings)
        {
            // The hard cast requires the property bag to hold an ISessionContext under this key;
            // it is read before the try so the catch block can use it for logging.
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                TrustedAgentResponse TrustedAgentResponse = _agentIntegrationHelper.CreateAgentPolicy(sessionContext, ldapSettings);

                if (TrustedAgentResponse == null)
                {
                    return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to push new Agent policy" }).response;
                }
                if (TrustedAgentResponse.status == HttpStatusCode.NoContent)
                {
                    return ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }
                // Untyped deserialization turns the service's JSON text into a token tree, so
                // CreateResponse writes it back out as JSON rather than as one quoted string;
                // content that is not valid JSON throws and is handled by the catch.
                var responseBody = JsonConvert.DeserializeObject(TrustedAgentResponse.content);
                // The upstream status is reused, so a 400 from the service reaches the caller as
                // 400 with the service's own body.
                var response = Request.CreateResponse(TrustedAgentResponse.status, responseBody);
                return ResponseMessage(response);
            }
            catch (Exception e)
            {
                // The session's application ID tags the log entry, and the exception message is
                // also echoed to the caller in the error result.
                _logAccess.LogError("APP-TA-0001", ProductSubSystemConst.TA_INTEGRATION, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), e, "AgentPolicyController - Exception Occurred While Pushing Agent policy");
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to push  new agent policy -Exception : {e.Message}" }).response;
            }
        }


        /// <summary>
        /// GET api/rest/AgentPolicy reads the agent policy with the same null, 204 and pass-through
        /// handling as the push action; the null case is also written to the info log before
        /// ISM_5000 is returned.
        /// </summary>
        [HttpGet]
        [Route("api/rest/AgentPolicy")]
        public IHttpActionResult GetAgentPolicy()
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            
            try
            {
                TrustedAgentResponse TrustedAgentResponse = _agentIntegrationHelper.GetAgentPolicy(sessionContext);

                if (TrustedAgentResponse == null)
                {
                    _logAccess.LogInfo(ProductSubSystemConst.TA_INTEGRATION, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), "AgentPolicyController - Exception Occurred While Getting Agent policy");
                    return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to fetch status check logs for more details" }).response;
                }

                if (TrustedAgentResponse.status == HttpStatusCode.NoContent)
                {
                    return ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }

                var responseBody = JsonConvert.DeserializeObject(TrustedAgentResponse.content);
                var response = Request.CreateResponse(TrustedAgentResponse.status, responseBody);
                return ResponseMessage(response);
            }
            catch (Exception e)
            { 
                _logAccess.LogError("APP-TA-0002", ProductSubSystemConst.TA_INTEGRATION, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), e, "AgentPolicyController - Exception Occurred While Getting Agent policy");
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to fetch status -Exception : {e.Message}" }).response;
            }

        }

        /// <summary>
        /// GET api/rest/getPolicyById takes policyId from the query string. A null result yields
        /// ISM_4004 naming the requested ID, and every non-null result, whatever its status, is
        /// relayed with its deserialized body.
        /// </summary>
        [HttpGet]
        [Route("api/rest/getPolicyById")]
        public IHttpActionResult GetPolicyById(string policyId)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                TrustedAgentResponse TrustedAgentResponse = _agentIntegrationHelper.GetPolicyById(sessionContext, policyId);

                if (TrustedAgentResponse == null)
                {
                    return new CustomExceptionHandler("ISM_4004", new string[] { $"Policy with ID {policyId} not found" }).response;
                }

                var responseBody = JsonConvert.DeserializeObject(TrustedAgentResponse.content);
                var response = Request.CreateResponse(TrustedAgentResponse.status, responseBody);
                return ResponseMessage(response);
            }
            catch (Exception e)
            {
                _logAccess.LogError("APP-TA-0002", ProductSubSystemConst.TA_INTEGRATION, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), e, "AgentPolicyController - Exception Occurred While Getting Agent policy");
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to fetch status -Exception : {e.Message}" }).response;
            }

        }

        /// <summary>
        /// PUT api/rest/agentpolicy/update sends the LDAP settings to the helper's update call,
        /// relays the result like the other actions, and mirrors a successful reply into local LDAP
        /// data.
        /// </summary>
        [HttpPut]
        [Route("api/rest/agentpolicy/update")]
        public IHttpActionResult UpdateAgentPolicy(LdapSettingsDto ldapSettings)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                TrustedAgentResponse TrustedAgentResponse = _agentIntegrationHelper.UpdateAgentPolicy(sessionContext, ldapSettings);

                if (TrustedAgentResponse == null)
                {
                    _logAccess.LogInfo(ProductSubSystemConst.TA_INTEGRATION, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), "AgentPolicyController - Exception Occurred While Updating Agent policy");
                    return new CustomExceptionHandler("ISM_5000", new string[] { "Unable to update agent policy" }).response;
                }
                if (TrustedAgentResponse.status == HttpStatusCode.NoContent)
                {
                    return ResponseMessage(new HttpResponseMessage(HttpStatusCode.NoContent));
                }
                // Deserializing before the local update means content that is not valid JSON
                // throws into the catch before LdapService is touched.
                var responseBody = JsonConvert.DeserializeObject(TrustedAgentResponse.content);
                // Only an OK reply updates local LDAP configuration, using the raw content string
                // and the session; other statuses, such as 400, are relayed without changing local
                // data.
                if (TrustedAgentResponse.status == HttpStatusCode.OK)
                {
                    LdapService.UpdateLdapConfigurationData(TrustedAgentResponse.content, sessionContext);
                }
                var response = Request.CreateResponse(TrustedAgentResponse.status, responseBody);
                return ResponseMessage(response);
            }
            catch (Exception e)
            {
                _logAccess.LogError("APP-TA-0003", ProductSubSystemConst.TA_INTEGRATION, LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), e, "AgentPolicyController - Exception Occurred While Updating Agent policy");
                return new CustomExceptionHandler("ISM_5000", new string[] { $"Unable to update agent policy -Exception : {e.Message}" }).response;
            }
        }
    }
}
