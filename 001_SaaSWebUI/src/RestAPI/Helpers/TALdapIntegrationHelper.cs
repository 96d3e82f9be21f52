/*
 * Sends the LDAP requests named by its methods to a remote HTTP service, using TAIntegrationHelper
 * to build authorized requests and one RestClient per instance to execute them. Requests are
 * addressed by joining the configured base URL with a router path, except for the asynchronous
 * GET, which uses its URL as given. Each method returns the status and content, or a parsed
 * message id. On any exception, each method logs under the one error code and returns null, so
 * callers must check for null.
 */
using DataLayer;
using Newtonsoft.Json;
using RestSharp;
using ServiceManager.Logging;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using System;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class TALdapIntegrationHelper : ITALdapIntegrationHelper
    {
        private string _serviceUrl;
        private RestClient _client;
        TAIntegrationHelper _authHelper;
        const string Error_code = "TA-LDAP-HELPER-0001";
        private readonly LogAccess _logAccess = new LogAccess();

        public TALdapIntegrationHelper(string serviceurl)
        {
            // Exactly one trailing slash is removed so router paths starting with a slash join
            // cleanly: "base/" becomes "base", while "base//" keeps one slash.
            this._serviceUrl = serviceurl.EndsWith("/") ? serviceurl.Substring(0, serviceurl.Length - 1) : serviceurl;
            _client = new RestClient();
            _authHelper = new TAIntegrationHelper();
        }

        public ProcessLdapResponse ProcessLdapRequest(ISessionContext session, Object requestobj, string routerurl, int poolinginterval, int poolinglimit)
        {
            try
            {
                RestRequest request = this._authHelper.CreatePOSTRequest(this._serviceUrl + routerurl, requestobj, session);
                var response = _client.Execute(request);
                // The response body is parsed as a JSON string to get the message id; missing or
                // non-JSON content makes the parse throw and lands in the catch. Polling settings
                // fall back to defaults when not positive: poolinglimit 0 gives 5 polls and
                // poolinginterval -1 gives 3000, while 1500 stays 1500.
                var result = new ProcessLdapResponse
                {
                    Status = response.StatusCode,
                    MessageId = JsonConvert.DeserializeObject<string>(response.Content),
                    LdapRequestUri = this._serviceUrl,
                    HttpPollingCount = poolinglimit <= 0 ? 5 : poolinglimit,
                    HttpPollingInterval = poolinginterval <= 0 ? 3000 : poolinginterval
                };

                return result;
            }
            catch (Exception e)
            {
                _logAccess.LogError(Error_code, SubSystemIDForTA.RestApiServer,
                    LoggingContext.FromTrustedAgentContext(session.ApplicationID()),
                    e, $"-- {nameof(ProcessLdapRequest)} - Unable to Process Ldap Request");
                return null;
            }
        }
        public async Task<TrustedAgentResponse> LoadLdapResponseAsync(ISessionContext session, string routerurl)
        {
            try
            {
                // routerurl is used as the full address here, without the base URL prefix, unlike
                // the POST methods.
                RestRequest request = this._authHelper.CreateGETRequest(routerurl, session);
                var response = await _client.ExecuteAsync(request);
                return new TrustedAgentResponse
                {
                    status = response.StatusCode,
                    content = response.Content
                };
            }
            catch (Exception e)
            {
                _logAccess.LogError(Error_code, SubSystemIDForTA.RestApiServer,
                    LoggingContext.FromTrustedAgentContext(session.ApplicationID()),
                    e, $"-- {nameof(ProcessLdapRequest)} - Unable to Process Ldap Request");
                return null;
            }
        }

        public TrustedAgentResponse ProcessLdapSyncRequest(ISessionContext session, Object payload, string routerurl)
        {
            try
            {

                RestRequest request = this._authHelper.CreatePOSTRequest(this._serviceUrl + routerurl, payload, session);
                var response = _client.Execute(request);
                // Status and raw content are passed back unparsed, leaving interpretation of error
                // statuses to the caller.
                var result = new TrustedAgentResponse
                {
                    status = response.StatusCode,
                    content = response.Content
                };

                return result;
            }
            catch (Exception e)
            {
                _logAccess.LogError(Error_code, SubSystemIDForTA.RestApiServer,
                    LoggingContext.FromTrustedAgentContext(session.ApplicationID()),
                    e, "-- CreateLdapProfiles - Unable to process ldap Profiles");
                return null;
            }
        }

    }
}
