/*
 * Wraps the agent policy endpoints of a remote service. Each public method builds a request
 * through TAIntegrationHelper, runs it synchronously on one shared RestClient, and copies the HTTP
 * status and raw body into a TrustedAgentResponse. The base URL is fixed at construction, and each
 * endpoint path is appended to it. A non-success HTTP status comes back as an ordinary response
 * for the caller to inspect. An exception while building or sending is logged and turned into a
 * null return, so callers must handle both cases.
 */
using System;
using Newtonsoft.Json;
using RestSharp;
using SaaS.Shared.Telemetry;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class AgentPolicyIntegrationHelper: IAgentPolicyIntegrationHelper
    {

        /// <summary>
        /// Base URL without a trailing slash; every endpoint constant starts with "/" and is
        /// appended to it directly.
        /// </summary>
        private string _serviceUrl;
        private const string _getagentpolicyname = "/api/AgentPolicy/GetLdapPolicyStatus";
        private const string _createagentpolicyname = "/api/AgentPolicy/PushLdapSettings";
        private const string _getagentpolicybyId = "/api/AgentPolicy/GetPolicyById";
        /// <summary>
        /// One client is reused by every call of this instance; requests carry absolute URLs, so
        /// the client is created without a base address.
        /// </summary>
        private RestClient _client;

        private TAIntegrationHelper _authHelper;

        /// <summary>
        /// Error code used in every method's catch block; only the message text tells the calls
        /// apart in the log.
        /// </summary>
        private const string Error_code = "TA-API-01100";

        readonly LogAccess _logAccess = new LogAccess();

        public AgentPolicyIntegrationHelper(string serviceurl)
        {
            _serviceUrl = serviceurl.EndsWith("/") ? serviceurl.Substring(0, serviceurl.Length - 1) : serviceurl;
            _client = new RestClient();
            _authHelper = new TAIntegrationHelper();
        }

        /// <summary>
        /// Gets the Agent PolicyStatus
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public TrustedAgentResponse GetAgentPolicy(DataLayer.ISessionContext session)
        {
            try
            {

                // The request has no query parameters; the session is passed to
                // TAIntegrationHelper, which builds the GET from it.
                var request = _authHelper.CreateGETRequest(_serviceUrl + _getagentpolicyname, session);
                var agentReponse = _client.Execute(request);

                TrustedAgentResponse response = new TrustedAgentResponse
                {
                    status = agentReponse.StatusCode,
                    content = agentReponse.Content
                };

                return response;
            }
            catch (Exception e)
            {
                // The log context is keyed by the session's application ID; the exception is not
                // rethrown, so null is the only failure signal.
                LoggingContext logContex = new LoggingContext(session.ApplicationID());
                _logAccess.LogError(Error_code, SubSystemID.AGENT_POLICY, logContex, e, "-- GetAgentPolicy - Unable to Get AgentPolicy");
               
                return null;
            }

        }

        /// <summary>
        /// Gets the policy by Id
        /// </summary>
        /// <param name="session"></param>
        /// <param name="recId"></param>
        /// <returns></returns>
        public TrustedAgentResponse GetPolicyById(DataLayer.ISessionContext session, string recId)
        {
            try
            {
                // recId is appended as is, e.g. "abc" gives
                // ".../api/AgentPolicy/GetPolicyById?policyId=abc".
                string strURI = _serviceUrl + _getagentpolicybyId + "?policyId=" + recId;
                var request = _authHelper.CreateGETRequest(strURI, session);
                var agentReponse = _client.Execute(request);

                TrustedAgentResponse response = new TrustedAgentResponse
                {
                    status = agentReponse.StatusCode,
                    content = agentReponse.Content
                };

                return response;
            }
            catch (Exception e)
            {
                LoggingContext logContex = new LoggingContext(session.ApplicationID());
                _logAccess.LogError(Error_code, SubSystemID.AGENT_POLICY, logContex, e, "-- GetAgentPolicy - Unable to Get AgentPolicy");

                return null;
            }

        }

        /// <summary>
        /// Create and push a new agent policy
        /// </summary>
        /// <param name="session"></param>
        /// <param name="ldapSettings"></param>
        /// <returns></returns>
        public TrustedAgentResponse CreateAgentPolicy(DataLayer.ISessionContext session, LdapSettingsDto ldapsettings)
        {
            try
            {
                // The LDAP settings and session are handed to CreatePOSTRequest, which builds the
                // request from them.
                var request = _authHelper.CreatePOSTRequest(_serviceUrl + _createagentpolicyname, ldapsettings, session);
                var agentReponse = _client.Execute(request);

                TrustedAgentResponse response = new TrustedAgentResponse
                {
                    status = agentReponse.StatusCode,
                    content = agentReponse.Content
                };

                return response;
            }
            catch(Exception e)
            {
                LoggingContext logContex = new LoggingContext(session.ApplicationID());
                _logAccess.LogError(Error_code, SubSystemID.AGENT_POLICY, logContex, e, "-- CreateAgentPolicy - Unable to Push new Agent Policy");
                return null;
            }
           

        }

        /// <summary>
        /// Update Agent Policy
        /// </summary>
        /// <param name="session"></param>
        /// <param name="ldapSettings"></param>
        /// <returns></returns>
        public TrustedAgentResponse UpdateAgentPolicy(DataLayer.ISessionContext session, LdapSettingsDto ldapsettings)
        {
            try
            {
                // Targets the same PushLdapSettings path as CreateAgentPolicy and differs from it
                // only in building the request with CreateUpdateRequest.
                var request = _authHelper.CreateUpdateRequest(_serviceUrl + _createagentpolicyname, ldapsettings, session);
                var agentReponse = _client.Execute(request);

                TrustedAgentResponse response = new TrustedAgentResponse
                {
                    status = agentReponse.StatusCode,
                    content = agentReponse.Content
                };

                return response;
            }
            catch (Exception e)
            {
                LoggingContext logContex = new LoggingContext(session.ApplicationID());
                _logAccess.LogError(Error_code, SubSystemID.AGENT_POLICY, logContex, e, "-- UpdateAgentPolicy - Unable to Update  Agent Policy");
                return null;
            }
        }
    
    }

}
