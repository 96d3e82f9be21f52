/*
 * Authenticates a user against LDAP through the trusted agent service in two steps. A POST starts
 * the request and returns a reference ID. A GET for the result is then repeated under a Polly
 * retry policy while the service answers 404. The constructor reads the service URL, retry count
 * and retry interval from app settings. The public method blocks until polling ends and returns
 * the service's boolean verdict, or false on any failed step or exception, each of which is
 * logged.
 */
using System;
using Newtonsoft.Json;
using Polly;
using RestSharp;
using SaaS.Shared.Configuration;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class TALdapAuthenticationHelper: ITALdapAuthenticationHelper
    {
        private const string SERVICE_URL = "TrustedAgentService_Endpoint";
        private const string POST_AUTHREQUEST = "/api/Authentication/Authenticate";
        /// <summary>
        /// Static, so each construction overwrites the URL shared by every instance.
        /// </summary>
        private static string _serviceUrl;
        private const string HTTP_POLLINGINTERVAL = "TA_Auth_PollingInterval";
        private const string HTTP_POLLINGLIMIT = "HTTP_PoolingLimit";
        private readonly int HttpPollingCount;
        private readonly int HttpPollingInterval;
        private const string Error_CODE = "TA-LDAP-AUTH-0001";
        private const string GET_AUTHREQUEST = "/api/Authentication/GetAuthResult?authReqId=";
        private const string AUTH_HEADER = "Authorization";

        readonly LogAccess _logAccess = new LogAccess();

        public TALdapAuthenticationHelper()
        {
            var appSettings = new StaticConfigurationManagerWrapper();
            var serviceurl = appSettings.AppSettings[SERVICE_URL];
            _serviceUrl = serviceurl.EndsWith("/") ? serviceurl.Substring(0, serviceurl.Length - 1) : serviceurl;
            
            // A missing or non-numeric setting makes int.Parse throw here, so construction fails;
            // a value of 0 or below falls back to 5 retries.
            HttpPollingCount = int.Parse(appSettings.AppSettings[HTTP_POLLINGLIMIT]) <= 0 ? 5 : int.Parse(appSettings.AppSettings[HTTP_POLLINGLIMIT]);
            // The interval follows the same rule and defaults to 3000 ms.
            HttpPollingInterval = int.Parse(appSettings.AppSettings[HTTP_POLLINGINTERVAL]) <= 0 ? 3000 : int.Parse(appSettings.AppSettings[HTTP_POLLINGINTERVAL]);
        }

        public bool PostTALdapAuthRequest(AuthRequestDto authrequestDto, string sessionId)
        {
            return PostAndRetryGet(authrequestDto, sessionId);
        }

        private bool PostAndRetryGet(AuthRequestDto authRequestDto, string sessionId)
        {
            TimeSpan retryInterval;
            try
            {
                RestResponse authResponse = null;
                retryInterval = TimeSpan.FromMilliseconds(HttpPollingInterval);
                // Retries when the GET throws HttpRequestException or answers 404, waiting the
                // same interval each time; with the defaults, that is up to 6 GETs (the first plus
                // 5 retries), with about 15 seconds of waiting in total.
                var responsePolicy = Policy.Handle<HttpRequestException>().OrResult<RestResponse>(r => r.StatusCode == HttpStatusCode.NotFound)
                                                .WaitAndRetryAsync(HttpPollingCount, retryAttempt => retryInterval);
                var postRequest = CreateRequest(_serviceUrl + POST_AUTHREQUEST, Method.Post, sessionId, authRequestDto);
                // The POST runs once, without retries.
                using (var client = new RestClient())
                {
                    authResponse = client.Execute(postRequest);
                }
                if (authResponse.IsSuccessStatusCode)
                {
                    // The POST reply body is a JSON string holding the reference ID used for
                    // polling.
                    string refId = JsonConvert.DeserializeObject<string>(authResponse.Content);
                    _logAccess.LogInfo(SubSystemID.TRUSTED_AGENT, LoggingContext.FromTrustedAgentContext(authRequestDto.IsmTenantId), $"Started processing getting auth response {refId}");
                    // Each attempt runs the synchronous GET; reading Result below blocks until the
                    // policy finishes.
                    var result = responsePolicy.ExecuteAsync(() => Task.FromResult(PerformHttpPolling(refId, sessionId)));
                    // When retries run out on 404, Polly returns that last 404 response, which
                    // lands in the failure branch.
                    if (result.Result.IsSuccessStatusCode)
                    {
                        // A successful poll body is read as a JSON boolean, so a false verdict is
                        // returned as false even though the HTTP call succeeded.
                        var authResult = JsonConvert.DeserializeObject<bool>(result.Result.Content);
                        _logAccess.LogInfo(SubSystemID.TRUSTED_AGENT, LoggingContext.FromTrustedAgentContext(authRequestDto.IsmTenantId), $"Authenticated user successfully:{result.Result.StatusCode}");
                        return authResult;
                    }
                    _logAccess.LogError(Error_CODE, SubSystemID.TRUSTED_AGENT, LoggingContext.FromTrustedAgentContext(authRequestDto.IsmTenantId), $"Getting request failed with status code:{result.Result.StatusCode}");
                    return false;
                }

                _logAccess.LogError(Error_CODE, SubSystemID.TRUSTED_AGENT, LoggingContext.FromTrustedAgentContext(authRequestDto.IsmTenantId), $"Authentication post request failed with status code:{authResponse.StatusCode}");

                return false;
            }
            
            catch (Exception e)
            {
                _logAccess.LogError(Error_CODE, SubSystemID.TRUSTED_AGENT, LoggingContext.FromTrustedAgentContext(authRequestDto.IsmTenantId), e, "-- ProcessLdapAuthRequest - Unable to Process Ldap Auth Request");
                
                return false;
            }
        }

        /// <summary>
        /// Sends one GET for the reference ID with a fresh client; exceptions are rethrown so that
        /// the retry policy sees them.
        /// </summary>
        private RestResponse PerformHttpPolling(string refId, string sessionId)
        {
            try
            {
                using ( var client = new RestClient()) 
                {
                    var getRequest = CreateRequest(_serviceUrl + GET_AUTHREQUEST+refId, Method.Get, sessionId);
                    return client.Execute(getRequest);
                }
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The session ID goes into the Authorization header as is; a JSON body is added only when
        /// a payload is given, so the polling GET carries none.
        /// </summary>
        private RestRequest CreateRequest(string url, Method method, string session, object payload = null)
        {
            var request = new RestRequest(url, method)
                        .AddHeader(AUTH_HEADER, session);
            
            if (payload != null)
            {
                 request.RequestFormat = DataFormat.Json;
                request.AddJsonBody<object>(payload, "application/json");
            }
            return request;
        }




    }

}
