/*
 * Fetches a machine's patch deployment records from a remote patch service for the current tenant
 * and maps them into response objects. GetPatchDeployment is the entry point: it gets a bearer
 * token with GetTokenforPatch, builds the endpoint URL from central configuration with
 * GetpatchRequestParams, and then calls GetPatchDeploymentRequest. That method sends the GET
 * through RestResponseWithPolicy, which retries failures and fetches a new token after a 401, and
 * then parses the JSON body with GetPatchResponsesDetails. Every step adds entries to one shared
 * log-property dictionary, which is pushed to telemetry along with a status at each stage.
 */
using AppServer.CacheNotifications;
using Autofac;
using CentralConfig.Contract;
using DataLayer;
using BrideRa.Integration.Adapter.DBAccess;
using BrideRa.Integration.Adapter.ExceptionBase;
using BrideRa.Integration.Adapter.Helper;
using BrideRa.Integration.Adapter.Manager;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;
using FrontRange.Integration.Adapter.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Exceptions;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Handlers
{
    #region Attribute
    /// <summary>
    /// Handler instance whose fields carry state from one step to the next: the adapter that sends
    /// requests and the log-property dictionary that every step appends to.
    /// </summary>
    public class PatchIntegrationHandler : IPatchIntegrationHandler
    {
        #region Members
        /// <summary>
        /// Builds and sends the REST requests. The parameterless constructor creates the concrete
        /// adapter, and the two-argument constructor injects one.
        /// </summary>
        public IAPIAdapterBase _adapterBase;
        private bool _isTestCaseOverrideReqd;

        /// <summary>
        /// container is public to allow override in unit tests
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        /// <summary>
        /// Resolved from the static container when the instance is created, so a test that replaces
        /// container must do so before constructing the handler.
        /// </summary>
        public readonly IApiTelemetry _apiTelemetry = container.Resolve<IApiTelemetry>();
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();
        /// <summary>
        /// Shared by every method on this instance and filled only through TryAdd, so an existing
        /// key keeps its first value. A second token fetch on the same instance, as happens during
        /// a 401 retry, does not overwrite "TokenCreationRequest" or the other keys.
        /// </summary>
        public Dictionary<string, string> _logProperties;
        public IDBAccessBaseFactory _dBaccessBaseFactory;
        public INeuronsLoginAppV2Authentication _neuronsLoginAppV2;

        /// <summary>
        /// Dictionary of logging properties
        /// </summary>
        public Dictionary<string, string> LogProperties
        {
            get { return _logProperties; }
            set { _logProperties = value; }
        }

        /// <summary>
        /// session Id for a thread
        /// </summary>
        public ISessionContext SessionContext { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// initialize values
        /// </summary>
        public PatchIntegrationHandler()
        {
            _adapterBase = new APIAdapterBase();
            this.LogProperties = new Dictionary<string, string>();
        }

        public PatchIntegrationHandler(IAPIAdapterBase adapterBase, bool isTestCaseOverride)
        {
            _isTestCaseOverrideReqd = isTestCaseOverride;
            _adapterBase = adapterBase;
            this.LogProperties = new Dictionary<string, string>();
        }
        #endregion

        #region Get Bearer Token 
        /// <summary>
        /// Asks the tenant's token manager for an access token and copies it into a
        /// PatchTokenResponseDTO. Failure is not thrown: the method returns a DTO whose AccessToken
        /// is left unset and whose Error holds a fixed message, and callers test AccessToken to
        /// tell the outcomes apart.
        /// </summary>
        private async Task<PatchTokenResponseDTO> GetTokenforPatch(string unoTenantId, ISessionContext sessionContext)
        {
            PatchTokenResponseDTO responseDTO = new PatchTokenResponseDTO();
            TokenRequestManagerBase tokenRequestManagerBase = TokenRequestManagerBase.GetInstance(unoTenantId);
            _logger.LogInfo(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Get token for patch requested");
            var getRefreshToken = true;
            // The bools are appended as text, so tenant "abc" gives the value "abcTrueFalse".
            _logProperties.TryAdd("GetTokenforPatch", unoTenantId + getRefreshToken + false);
            _logProperties.TryAdd("TokenCreationRequest", DateTime.UtcNow.ToString());

            var startDate = DateTime.UtcNow;
            // The two flags request a refresh token (true) and pass false for the second option,
            // matching the value logged above.
            var tokenResponse = await tokenRequestManagerBase.GetAccessTokenAsync(unoTenantId, getRefreshToken, false).ConfigureAwait(false);

            // Counts as success only when a response exists and its access_token is non-empty. A
            // response that carries an error but no token takes the failure path below.
            if (tokenResponse != null && (!string.IsNullOrEmpty(tokenResponse?.access_token)))
            {
                var duration = DateTime.UtcNow - startDate;
                // Telemetry records the timing only on success. The failure path sends a server
                // event with status 500 instead.
                _apiTelemetry.PushTrackRequest("GetTokenforPatch", unoTenantId, "AppServerCore", startDate, duration, System.Net.HttpStatusCode.OK.ToString(), true);

                _logProperties.TryAdd("TokenCreationResponse", "Received");
                _logger.LogInfo(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Token generated for patch successful");
                
                responseDTO.AccessToken = tokenResponse.access_token;
                responseDTO.TokenType = tokenResponse.token_type;
                responseDTO.Tokenexpiryduration = tokenResponse.expires_in;
                responseDTO.Error = tokenResponse.error;
                _logProperties.TryAdd("Received token details", JsonConvert.SerializeObject(new { responseDTO.TokenType, responseDTO.Tokenexpiryduration, responseDTO.Error }));
                
                _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetTokenforPatch", _logProperties, System.Net.HttpStatusCode.OK);

                return responseDTO;
            }

            // tokenResponse may be null here, so the null-conditional access keeps the log call
            // from throwing.
            _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Token generated for patch unsuccessful" + tokenResponse?.error);
            responseDTO.Error = "Token response or the accessToken null";
            _logProperties.TryAdd("Token response or the accessToken null", JsonConvert.SerializeObject(responseDTO));

            _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetTokenforPatch", _logProperties, System.Net.HttpStatusCode.InternalServerError);

            return responseDTO;
        }
        #endregion

        #region Get patch deployment
        /// <summary>
        /// Returns a list that always has at least one element unless the patch endpoint is not
        /// configured, in which case the list is empty. Lists with no deployments and token
        /// failures are each turned into a single status-only entry. Exceptions are logged,
        /// reported to telemetry as BadRequest and rethrown unchanged.
        /// </summary>
        public async Task<List<PatchResponseDTO>> GetPatchDeployment(string machineName, ISessionContext sessionContext, CancellationTokenSource cancellationTokenSource)
        {
            // The session's ApplicationID is used as the tenant id for the token request.
            string unoTenantId = sessionContext.ApplicationID();
            PatchTokenResponseDTO tokenResponseDTO = new PatchTokenResponseDTO();

            try
            {
                tokenResponseDTO = await GetTokenforPatch(unoTenantId, sessionContext).ConfigureAwait(false);
                _logger.LogDebug(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Token generation for Patch" + JsonConvert.SerializeObject(new { tokenResponseDTO.TokenType, tokenResponseDTO.Tokenexpiryduration, tokenResponseDTO.Error, tokenResponseDTO.StatusCode }) + " for the machine name: " + machineName);
                _logProperties.TryAdd("GetPatchDeployment Initiated", "GetPatchDeployment");

                List<PatchResponseDTO> finalResponse = new List<PatchResponseDTO>();
                // A failed token fetch leaves AccessToken unset, which sends control to the else
                // branch without calling the remote API.
                if (tokenResponseDTO?.AccessToken != null)
                {
                    tokenResponseDTO.AccessToken = tokenResponseDTO.AccessToken;
                    _logger.LogInfo(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Get patch request params for the machine name: " + machineName);
                    PatchRequestDTO patchRequest = GetpatchRequestParams(machineName, sessionContext);

                    _logger.LogInfo(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Get patch request params: " + JsonConvert.SerializeObject(patchRequest) + " for the machine name: " + machineName);
                    // PatchApi is empty when no "Patch" import configuration exists. The list then
                    // stays empty and telemetry gets an empty status.
                    if (!string.IsNullOrEmpty(patchRequest.PatchApi))
                    {
                        finalResponse = await GetPatchDeploymentRequest(tokenResponseDTO, patchRequest, cancellationTokenSource.Token, sessionContext).ConfigureAwait(false);
                        // Only the first entry is checked. A non-OK reply from
                        // GetPatchDeploymentRequest is one entry with no PatchId, so it lands in
                        // the else branch together with an empty result.
                        if (finalResponse.Count > 0 && !string.IsNullOrEmpty(finalResponse.FirstOrDefault().PatchId))
                        {
                            _logProperties.TryAdd("GetPatchDeployment Response Received", "PatchDeployment Request successful with total count : " + finalResponse.Count().ToString());
                            _logger.LogDebug(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "PatchDeployment Request successful with total count : " + finalResponse.Count().ToString() + " and with follwing values : " + JsonConvert.SerializeObject(finalResponse) + " for the machine name: " + machineName);
                        }
                        else
                        {
                            // When the list is empty, a placeholder entry with status OK is added
                            // so callers always see at least one row. If the list already holds an
                            // error entry, the placeholder is added after it, and the entry at
                            // index 0 is the one set to OK.
                            _logProperties.TryAdd("GetPatchDeployment Response Received", "PatchDeployment Request successful with zero count");
                            PatchResponseDTO patchResponse = new PatchResponseDTO();
                            patchResponse.StatusCode = HttpStatusCode.OK.ToString();
                            finalResponse.Add(patchResponse);
                            finalResponse.FirstOrDefault().StatusCode = HttpStatusCode.OK.ToString();
                            _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Get PatchDeployment Request successful with count : " + finalResponse.Count().ToString() + " for the machine name: " + machineName);
                        }
                    }
                }
                else
                {
                    _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Patch TokenResponse is null for the machine name: " + machineName);
                    PatchResponseDTO additionalResponse = new PatchResponseDTO();
                   
                    // The status code is whatever the DTO holds, since GetTokenforPatch sets only
                    // the token fields and Error.
                    additionalResponse.ErrorMessage = tokenResponseDTO.Error;
                    additionalResponse.StatusCode = tokenResponseDTO.StatusCode;

                    _logProperties.TryAdd("Patch TokenResponse is null", JsonConvert.SerializeObject(additionalResponse));
                    finalResponse.Add(additionalResponse);
                }

                // Reports the first entry's status, or an empty string when no endpoint was
                // configured and the list is empty.
                _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetPatchDeployment", _logProperties, finalResponse.FirstOrDefault()?.StatusCode ?? string.Empty);

                return finalResponse;
            }
            catch (UNOAccessTokenException exception)
            {
                // Both catch blocks log the same way. This one exists so token exceptions are
                // labelled separately in the log properties, and both rethrow with throw so the
                // stack trace is kept.
                string message = "Token creation failed - UNOAccessTokenException Failure reason " + exception.Message;
                _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), exception, message + " for the machine name: " + machineName);
                _logProperties.TryAdd("GetPatchDeployment", "UNOAccessTokenException: " + message);
                _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetPatchDeployment", _logProperties, HttpStatusCode.BadRequest.ToString());

                throw;
            }
            catch (Exception e)
            {
                string message = "Token creation failed - Failure reason " + e.Message;
                _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), e, message + " for the machine name: " + machineName);
                _logProperties.TryAdd("GetPatchDeployment", "Exception: " + message);
                _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetPatchDeployment", _logProperties, HttpStatusCode.BadRequest.ToString());
                throw;
            }
        }
        #endregion

        #region Get Date in the required format
        /// <summary>
        /// Format the date one minute before DateTime.UtcNow as year-month-day hour:minute:second
        /// </summary>
        /// <returns></returns>
        public string GetDateinRequiredFormat()
        {
            DateTime dateTime = DateTime.UtcNow.AddMinutes(-1);

            return $"{dateTime.Year}-{dateTime.Month}-{dateTime.Day} {dateTime.Hour}:{dateTime.Minute}:{dateTime.Second}";
        }
        #endregion

        #region Get patch request params
        /// <summary>
        /// Builds the patch endpoint from the first landscape's API base URI plus the query string
        /// of the first import configuration whose Type is "Patch". With no such configuration, the
        /// DTO is returned with PatchApi unset. Any exception, including one from an empty
        /// landscape list, is logged and rethrown.
        /// </summary>
        private PatchRequestDTO GetpatchRequestParams(string machineName, ISessionContext sessionContext)
        {
            PatchRequestDTO patchRequest = new PatchRequestDTO();

            try
            {
                IConfigServiceAPI proxy = ServiceFactory.GetService<IConfigServiceAPI>();
                var landscapes = proxy.GetUnoLandscapes();

                var endpoint = proxy.GetUnoAssetImportConfigurations().FirstOrDefault(item => item.Type == "Patch");
                if (endpoint != null)
                {
                    var baseUrl = GetUrlFormatted("https://", landscapes[0].APIBaseURI + endpoint.QueryString, true).TrimEnd('/');
                    // string.Format fills a {0} placeholder in the URL text with the machine name.
                    // Text without a placeholder comes back unchanged, and unmatched braces make
                    // string.Format throw.
                    patchRequest.PatchApi = string.Format(new UriBuilder(baseUrl).Uri.ToString(), machineName);
                    _logProperties.TryAdd("GetpatchRequestParams", patchRequest.PatchApi);
                    _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetpatchRequestParams", _logProperties, string.Empty);
                    _logger.LogDebug(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Patch endpoint:" + patchRequest.PatchApi + " for the machine name: " + machineName);
                    return patchRequest;
                }
            }
            catch (Exception e)
            {
                string message = "Patch deployment request  params  failed" + e.Message;
                _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), e, message);
                throw;
            }
            return patchRequest;
        }

        /// <summary>
        /// Returns either the full absolute URI or only the authority (the host plus any
        /// non-default port). The protocol is prefixed only when the input does not already parse
        /// as an absolute URI. Input that still fails to parse after the prefix throws
        /// UriFormatException.
        /// </summary>
        private string GetUrlFormatted(string protocol, string url, bool isAbsolutePathReqd)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri webAddress))
            {
                webAddress = new Uri(protocol + url);
            }

            if (isAbsolutePathReqd)
            {
                return webAddress.AbsoluteUri;
            }
            else
            {
                return webAddress.Authority;
            }
        }
        #endregion

        #region Deployment Request
        /// <summary>
        /// Sends the authorised GET through the retry policy and turns the result into a list. An
        /// OK reply is parsed into one entry per record. A non-OK reply gives one entry with its
        /// status and error, and a null reply gives one BadRequest entry. Any exception, including
        /// the policy's last HttpRequestFailureException or a JSON parse error, is wrapped in a new
        /// HttpRequestFailureException.
        /// </summary>
        public async Task<List<PatchResponseDTO>> GetPatchDeploymentRequest(PatchTokenResponseDTO bearerToken, PatchRequestDTO patchRequest, CancellationToken cancellationToken, ISessionContext sessionContext)
        {
            string unoTenantId = sessionContext.ApplicationID();
    
            var patchResponseDTOList = new List<PatchResponseDTO>();
            try
            {
                PatchResponseDTO patchResponseDTO;
                var headerParams = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + bearerToken.AccessToken }
                };

                _logger.LogInfo(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Request for patch deployment");

                var request = _adapterBase.CreateRequest(patchRequest.PatchApi, RestSharp.Method.Get, headerParams, null, null);

                var startTime = DateTime.UtcNow;
                // A 400 reply and a null reply come back from the policy as values rather than
                // exceptions, so both branches below can be reached.
                var response = (await RestResponseWithPolicy(_adapterBase, request, bearerToken, sessionContext, patchRequest, cancellationToken).ConfigureAwait(false));
                var duration = DateTime.UtcNow - startTime;
                // response?.StatusCode yields null when there is no response, so the telemetry
                // status is then null.
                _apiTelemetry.PushTrackRequest("Patch-GetPatchDeploymentRequest", unoTenantId, "AppServerCore", startTime, duration, response?.StatusCode.ToString(), true);

                if (response != null && response.StatusCode == HttpStatusCode.OK)
                {
                    _logProperties.TryAdd("GetPatchDeployment Response Received", response.StatusCode.ToString());
                    _logProperties.TryAdd("GetPatchDeploymentResponse", JsonConvert.SerializeObject(new { response.StatusCode, response.Content, response.ErrorMessage }));

                    // This runs only for 200 OK. Any other success code, such as 204, takes the
                    // non-OK branch.
                    patchResponseDTOList = GetPatchResponsesDetails(response);

                    _logger.LogInfo(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Request for patch deployment successful with response code: " + HttpStatusCode.OK.ToString());
                    _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetPatchDeploymentRequest", _logProperties, response.StatusCode);

                    return patchResponseDTOList;
                }
                else if (response != null && response.StatusCode != HttpStatusCode.OK)
                {
                    patchResponseDTO = new PatchResponseDTO();
                    patchResponseDTO.StatusCode = response.StatusCode.ToString();
                    patchResponseDTO.StatusMessage = "Patch deployment request is unsuccessful";
                    patchResponseDTO.ErrorMessage = response.ErrorMessage;
                    patchResponseDTOList.Add(patchResponseDTO);
                    _logProperties.TryAdd("GetPatchDeployment Response Received", response.StatusCode.ToString());
                    _logProperties.TryAdd("GetPatchDeploymentResponse", JsonConvert.SerializeObject(new { response.StatusCode, response.Content, response.ErrorMessage }));
                }
                else
                {
                    patchResponseDTO = new PatchResponseDTO();
                    patchResponseDTO.StatusCode = HttpStatusCode.BadRequest.ToString();
                    patchResponseDTO.StatusMessage = "API response is null";
                    patchResponseDTO.ErrorMessage = "API response is null";
                    patchResponseDTOList.Add(patchResponseDTO);
                }

                _logger.LogDebug(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), "Request for patch deployment unsuccessful with response code: " + patchResponseDTO.StatusCode + " with error message" + patchResponseDTO.ErrorMessage);
                // Both non-OK branches add exactly one entry, so FirstOrDefault is non-null here.
                _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetPatchDeploymentRequest", _logProperties, patchResponseDTOList.FirstOrDefault().StatusCode);

                return patchResponseDTOList;
            }
            catch (Exception e)
            {
                string message = "Unable to get patch deployment informations : " + e.Message;
                _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), e.Message);
                _logProperties.TryAdd("GetPatchDeploymentRequest", message);
                _apiTelemetry.PushServerEvent(this.SessionContext, "PatchIntegrationHandler", "GetPatchDeploymentRequest", _logProperties, String.Empty);

                throw new HttpRequestFailureException(message, e);
            }
        }

        #endregion

        #region Get Patch Response details
        /// <summary>
        /// To get the API response details and split the details
        /// </summary>
        /// <param name="restResponse"></param>
        /// <returns></returns>
        private List<PatchResponseDTO> GetPatchResponsesDetails(RestSharp.RestResponse restResponse)
        {
            List<PatchResponseDTO> patchResponseDTOList = new List<PatchResponseDTO>();
            foreach (var jToken in JObject.Parse(restResponse.Content.ToString())["data"].Children().ToList())
            {
                PatchResponseDTO patchResponseDTO = new PatchResponseDTO();
                patchResponseDTO.DeploymentId = (string)jToken["deploymentId"];
                patchResponseDTO.NotificationId = (string)jToken["notificationId"];
                patchResponseDTO.NotificationTitle = (string)jToken["notificationTitle"];
                patchResponseDTO.NotificationName = (string)jToken["notificationName"];
                patchResponseDTO.PatchId = (string)jToken["patchId"];
                patchResponseDTO.PatchName = (string)jToken["patchName"];
                patchResponseDTO.MachineName = (string)jToken["machineName"];
                patchResponseDTO.DiscoveryId = (string)jToken["discoveryId"];
                patchResponseDTO.DeploymentStatus = (string)jToken["deploymentStatus"];
                patchResponseDTO.DeploymentStart = (string)jToken["deploymentStart"];
                patchResponseDTO.ProductId = (string)jToken["productId"];
                patchResponseDTO.ProductName = (string)jToken["productName"];
                patchResponseDTO.OperatingSystem = (string)jToken["operatingSystem"];
                patchResponseDTO.policyGroupId = (string)jToken["policyGroupId"];
                patchResponseDTO.policyGroup = (string)jToken["policyGroup"];
                patchResponseDTO.AssignedPolicyId = (string)jToken["assignedPolicyId"];
                patchResponseDTO.AssignedPolicy = (string)jToken["assignedPolicy"];
                patchResponseDTO.AdvisoryName = (string)jToken["notificationTitle"];
                patchResponseDTO.PatchKbNumber = (string)jToken["patchKbNumber"];
                patchResponseDTO.PatchReleaseDate = (string)jToken["patchReleaseDate"];
                patchResponseDTO.ElapsedTimeSeconds = (string)jToken["elapsedTimeSeconds"];
                patchResponseDTO.Result = (string)jToken["Result"];
                // Every entry is stamped with the HTTP status and a success message, which
                // GetPatchDeployment later relies on.
                patchResponseDTO.StatusCode = restResponse.StatusCode.ToString();
                patchResponseDTO.StatusMessage = "Patch deployment request is successful";
                patchResponseDTOList.Add(patchResponseDTO);
            }

            return patchResponseDTOList;
        }
        #endregion

        #region Save Patch Details
        /// <summary>
        /// Completes with false for any input.
        /// </summary>
        public async Task<bool> SavePatchDetails(List<PatchResponseDTO> patchResponseDTOList, ISessionContext sessionContext)
        {
            return false;

        }
        #endregion

        #region API policy
        /// <summary>
        /// Runs the GET under two Polly policies: the outer one retries general failures and the
        /// inner one renews the token after a 401. The request that is sent is rebuilt here from
        /// patchRequest.PatchApi and the current token, so renewals can replace it. A 400 reply, a
        /// success and a null reply are all returned as values, and only other failures are thrown
        /// into the policies.
        /// </summary>
        public async Task<RestSharp.RestResponse> RestResponseWithPolicy(IAPIAdapterBase adapterBase, RestSharp.RestRequest restRequest, PatchTokenResponseDTO bearerToken, ISessionContext sessionContext, PatchRequestDTO patchRequest, CancellationToken cancellationToken)
        {
            string unoTenantId = sessionContext.ApplicationID();
            var headerParams = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + bearerToken.AccessToken }
                };

            // Captured by the lambdas below, so the 401 handler can swap in a request with the new
            // token before the next attempt.
            var httpClient = _adapterBase.CreateRequest(patchRequest.PatchApi, RestSharp.Method.Get, headerParams, null, null);
            int maxRetryAttempts = 3;
            TimeSpan retryDelayMilliseconds = TimeSpan.FromSeconds(2);
         
            // Outer policy that handles non-401 failures: up to 3 retries, each after a fixed
            // 2-second wait, and each retry reruns the inner policy as a whole. A request that
            // keeps failing this way is sent 4 times before the exception escapes.
            var httpRequestFailurePolicy = Policy.Handle<HttpRequestFailureException>(x => !x.IsSuccessful && !x.IsUnAuthorised).WaitAndRetryAsync(maxRetryAttempts, x => retryDelayMilliseconds,  async (iRestResponse, timeSpan, retryCount, context) =>
                {
                    _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), $"Retrying {retryCount}time for failure placing request");
                });

            // Inner policy that handles 401s: up to 3 immediate retries, each after fetching a new
            // token and rebuilding the request. After the third retry the exception passes to the
            // outer policy, whose filter excludes 401s, so it propagates to the caller.
            var unAuthorizedExceptionPolicy = Policy.Handle<HttpRequestFailureException>(x => !x.IsSuccessful && x.IsUnAuthorised).RetryAsync(maxRetryAttempts, async (exception, retryCount, context) =>
            {
                _logger.LogError(SubSystemID.PatchIntegration, LoggingContext.FromSessionContext(sessionContext), $"Retrying {retryCount}time to generate token for 401 error");
                // A failed renewal returns a DTO with no token, so the next attempt sends "Bearer
                // " with an empty value and most likely gets another 401.
                var data = await GetTokenforPatch(unoTenantId, sessionContext).ConfigureAwait(false);
                bearerToken = data;
                headerParams["Authorization"] = "Bearer " + bearerToken.AccessToken;
                httpClient = _adapterBase.CreateRequest(patchRequest.PatchApi, RestSharp.Method.Get, headerParams, null, null);
            });

            // outer.WrapAsync(inner) makes httpRequestFailurePolicy the outermost policy, so every
            // 401 is handled by the inner policy first.
            return await httpRequestFailurePolicy.WrapAsync(unAuthorizedExceptionPolicy).ExecuteAsync(async () =>
            {
                var iRestResponse = await _adapterBase.GetAPIResponseAsync(httpClient, cancellationToken).ConfigureAwait(false);

                if (iRestResponse != null)
                {
                    // A 401 is thrown with true and other failures with false. The two policies
                    // filter on IsUnAuthorised to decide which one retries.
                    if (iRestResponse.StatusCode == HttpStatusCode.Unauthorized && !iRestResponse.IsSuccessful)
                    {
                        throw new HttpRequestFailureException(iRestResponse.Content, true);
                    }
                    else if (!iRestResponse.IsSuccessful && iRestResponse.StatusCode != HttpStatusCode.BadRequest)
                    {
                        throw new HttpRequestFailureException(iRestResponse.Content, false);
                    }
                }
                return iRestResponse;
            });
        }
        #endregion
    }
    #endregion
}
