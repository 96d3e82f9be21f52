/*
 * Talks to the trusted agent hub service for two steps of an authentication flow.
 * ToggleEngineHubConnection posts the requested connection state. It returns the reference ID from
 * the reply together with the base URL and the polling count and interval. LoadAuthResponse
 * fetches a given URL asynchronously and returns its status and body. Both methods log an
 * exception under one error code and return null.
 */
using System;
using Newtonsoft.Json;
using Polly;
using RestSharp;
using SaaS.Shared.Configuration;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using DataLayer;
using System.Net;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class TAAuthHelper : ITAAuthHelper
    {
        private string _serviceUrl;

        private RestClient _client;

        private TAIntegrationHelper _authHelper;

        private const string Error_code = "TA-AUTH-HELPER-0001";

        readonly LogAccess _logAccess = new LogAccess();

        public TAAuthHelper(string serviceurl)
        {
            // Drops one trailing slash so that the appended "/api/..." path does not produce a
            // double slash.
            _serviceUrl = serviceurl.EndsWith("/") ? serviceurl.Substring(0, serviceurl.Length - 1) : serviceurl;
            _client = new RestClient();
            _authHelper = new TAIntegrationHelper();
            
        }

        /// <summary>
        /// Toggles the Connection of attendant to Agent Hub
        /// </summary>
        /// <param name="session"></param>
        /// <param name="connState"></param>
        /// <returns></returns>
        public ProcessAuthResponse ToggleEngineHubConnection(ISessionContext session, bool connState, int poolinginterval, int poolinglimit)
        {
            try
            {
                var _resource = _serviceUrl + "/api/TrustedAgentHub/ToggleEngineHubConnection";
                // This request is built here with the raw session key as the Authorization header,
                // unlike LoadAuthResponse, which goes through TAIntegrationHelper;
                // connState.ToString() gives "True" or "False", which is lowered to the JSON
                // literals true or false.
                var request = new RestRequest(_resource, Method.Post)
                                    .AddHeader("Authorization", session.SessionKey())
                                    .AddParameter("application/json", connState.ToString().ToLower(), ParameterType.RequestBody);

                var authresponse = _client.Execute(request); 

                // The reply body must be a JSON string, which becomes RefId, and anything else
                // throws into the null return; non-positive polling values fall back to defaults,
                // e.g. a limit of 0 gives a count of 5 and an interval of -1 gives 3000, while
                // 1500 stays 1500.
                ProcessAuthResponse response= new ProcessAuthResponse
                {
                    Status = authresponse.StatusCode,
                    RefId = JsonConvert.DeserializeObject<string>(authresponse.Content),
                    RequestUri = _serviceUrl,
                    HttpPollingCount = poolinglimit <= 0 ? 5 : poolinglimit,
                    HttpPollingInterval = poolinginterval <= 0 ? 3000 : poolinginterval
                };

                return response;
            }
            catch (Exception e)
            {
                _logAccess.LogError(Error_code, SubSystemID.TRUSTED_AGENT, LoggingContext.FromTrustedAgentContext(session.ApplicationID()), e, "-- ProcessAuthResponse - Unable to Process Toggle Hub Connection Request");
                return null;
            }
        }


        /// <summary>
        /// Load Authentication response
        /// </summary>
        /// <param name="session"></param>
        /// <param name="routerurl"></param>
        /// <returns></returns>
        public async Task<TrustedAgentResponse> LoadAuthResponse(ISessionContext session, string routerurl)
        {
            try
            {
                // routerurl is used as a complete URL and is not appended to the base service URL.
                var request = _authHelper.CreateGETRequest(routerurl, session);
                var authresponse =await _client.ExecuteAsync(request);

                TrustedAgentResponse response = new TrustedAgentResponse
                {
                    status = authresponse.StatusCode,
                    content = authresponse.Content
                };

                return response;
            }
            catch (Exception e)
            {
                _logAccess.LogError(Error_code, SubSystemID.TRUSTED_AGENT, LoggingContext.FromTrustedAgentContext(session.ApplicationID()), e, "-- LoadAuthResponse - Unable to Process Auth Request");
                return null;
            }

        }
    }

}
