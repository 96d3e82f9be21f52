/*
 * Sends a payload as a POST to the trusted agent router URL through the auth helper and the REST
 * client, and wraps the reply's status code and body in a TrustedAgentResponse.
 */
using System;
using System.Threading.Tasks;
using DataLayer;
using RestSharp;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class TALdapIntegrationHelper
    {
        /// <summary>
        /// Posts the payload to the trusted agent router and returns its answer, or null when the call fails.
        /// </summary>
        public async Task<TrustedAgentResponse> LoadLdapResponseAsync(ISessionContext session, string routerurl, object payload)
        {
            try
            {
                RestRequest request = this._authHelper.CreatePOSTRequest(routerurl, payload, session);
                var response = await _client.ExecuteAsync(request);
                // A reply with an error status still comes back as a response here. Only an
                // exception raised while building or executing the request leads to the logged
                // null result.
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
                    e, $"-- {nameof(LoadLdapResponseAsync)} - Unable to Process Ldap Request");
                return null;
            }
        }
    }
}
