/*
 * Relays LDAP operations from the web UI to a remote trusted agent service and takes back the
 * directory sync results that the agent posts. Each GET endpoint follows the same steps. It reads
 * the session context from the request properties and builds a URL from the configured service
 * base, a fixed path and the caller's messageId. It then awaits the integration helper and returns
 * the helper's status and body; any failure is logged and turned into an ISM_5000 error response.
 * Saving wizard data blanks the connection fields before the JSON is stored.
 * PerformSynchronizationTA runs a chain of checks before it calls ProcessLdapSync, and
 * GetLdapSyncResponse converts the agent's entries before handing them to
 * LdapService.SyncProfileData.
 */
using SaaS.WebUI.RestAPI.Extensions;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Model;
using DataLayer;
using ServiceManager.DirectoryService.Ldap.Library.Model;
using ServiceManager.DirectoryService.LdapConnectionService;
using ServiceManager.DirectoryService.Model;
using ServiceManager.Logging;
using SaaS.Shared.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using SaaS.WebUI.RestAPI.Interfaces;
using ServiceManager.Cache;
using ServiceManager.DataLayer;
using SaaS.WebUI.Services;
using SaaS.Shared;
using ServiceManager.CentralConfig.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.Shared.Extensions;
using SaaS.Shared.Common;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class TALdapController : ApiController
    {
        /// <summary>
        /// Helper used by every read endpoint to call the agent service. It is created in the
        /// constructor with the same base URL that the endpoints prefix onto their paths.
        /// </summary>
        private ITALdapIntegrationHelper _taLdapIntegrationHelper;
        /// <summary>
        /// Used only by PerformSynchronizationTA, to look up a policy by its record id before a
        /// sync is allowed.
        /// </summary>
        private readonly AgentPolicyIntegrationHelper _agentPolicyIntegrationHelper;
        /// <summary>
        /// Base address of the agent service, read from AppSettings. Each fixed path below is
        /// appended to it by plain string concatenation, so a base ending in a slash would produce
        /// a doubled slash.
        /// </summary>
        private string _serviceUrl;
        /// <summary>
        /// Parsed from configuration with int.Parse in the constructor, so a missing or non-numeric
        /// setting makes construction throw.
        /// </summary>
        private int _poolinginterval;
        private int _poolinglimit;
        /// <summary>
        /// Keys looked up in AppSettings. Each key's value, not the key itself, is what the fields
        /// above hold.
        /// </summary>
        private const string SERVICE_URL = "TrustedAgentService_Endpoint";
        private const string HTTP_PoolingInterval = "HTTP_PoolingInterval";
        private const string HTTP_PoolingLimit = "HTTP_PoolingLimit";
        /// <summary>
        /// Agent service paths, one per endpoint. The route names exposed by this controller differ
        /// from these paths; for example, api/rest/ldap/directoryobjects maps to
        /// /api/Ldap/DirectoryObjects.
        /// </summary>
        private const string _postTestConnection = "/api/Ldap/TestConnection";
        private const string _postSupportedControls = "/api/Ldap/SupportedControls";
        private const string _postLdapEntries = "/api/Ldap/Entries";
        private const string _postLdapEntryProperties = "/api/Ldap/EntryProperties";
        private const string _postLdapDirectoryobjecy = "/api/Ldap/DirectoryObjects";
        private const string _postPreviewData = "/api/Ldap/PreviewData";
        private const string _postRecordProperties = "/api/Ldap/RecordProperties";
        /// <summary>
        /// Each controller instance gets its own logger; every catch block in this class writes
        /// through it.
        /// </summary>
        private readonly LogAccess _logAccess = new LogAccess();
        /// <summary>
        /// ASP.NET Web API creates a controller per request by default, so configuration is read
        /// and both helpers are rebuilt for every call. A bad setting therefore fails each request
        /// at construction, before any action's try block.
        /// </summary>
        public TALdapController()
        {
            StaticConfigurationManagerWrapper staticConfWrapper = new StaticConfigurationManagerWrapper();
            _serviceUrl = staticConfWrapper.AppSettings[SERVICE_URL];
            _poolinginterval = int.Parse(staticConfWrapper.AppSettings[HTTP_PoolingInterval]);
            _poolinglimit = int.Parse(staticConfWrapper.AppSettings[HTTP_PoolingLimit]);
            _taLdapIntegrationHelper = new TALdapIntegrationHelper(_serviceUrl);
            _agentPolicyIntegrationHelper = new AgentPolicyIntegrationHelper(_serviceUrl);
        }

        /// <summary>
        /// Asks the agent service to test the LDAP connection tied to messageId and passes the
        /// agent's answer straight back to the caller.
        /// </summary>
        [HttpGet]
        [Route("api/rest/ldap/testconnection")]
        public async Task<IHttpActionResult> GetTestConnection(string messageId)
        {
            // The session context is read outside the try block. If the property is missing, the
            // dictionary lookup throws and that exception is not turned into the ISM_5000 response
            // below. The catch block also depends on this value for the application id.
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // messageId is inserted into the query string as-is, with no encoding.
                // ConfigureAwait(false) lets the rest of the method continue off the request
                // context.
                var result = await _taLdapIntegrationHelper.LoadLdapResponseAsync(sessionContext, $"{_serviceUrl}{_postTestConnection}?messageId={messageId}").ConfigureAwait(false);
                // The HTTP status comes from the helper's result rather than being fixed at 200,
                // so an agent-side error status reaches the client with the result object as its
                // body.
                return ResponseMessage(Request.CreateResponse(result.status, result));
            }
            catch (Exception ex)
            {
                // The messageId is put into the logging context so this failure can be matched to
                // the agent call.
                _logAccess.LogError("APP-LDAP-012",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), messageId),
                                    ex,
                                    "TALdapController - Exception Occurred While Testing Ldap Connection.");
                // The exception message is embedded in the client-facing text, so callers see the
                // underlying error detail.
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to Connect to the specified Ldap Server -Exception : {ex.Message}" }).response;
            }
        }
        /// <summary>
        /// Same relay as the connection test, against the agent's SupportedControls path.
        /// </summary>
        [HttpGet]
        [Route("api/rest/ldap/supportedcontrols")]
        public async Task<IHttpActionResult> GetLdapSupportedControls(string messageId)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // If this await throws, the catch below logs it and returns ISM_5000, as in every
                // GET endpoint here.
                var result =
                    await
                        _taLdapIntegrationHelper.LoadLdapResponseAsync(sessionContext,
                            $"{_serviceUrl}{_postSupportedControls}?messageId={messageId}").ConfigureAwait(false);
                return ResponseMessage(Request.CreateResponse(result.status, result));
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-LDAP-012",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), messageId),
                                    ex,
                                    "TALdapController - Exception Occurred While Getting ladp supported controls.");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to get ladp supported controls -Exception : {ex.Message}" }).response;
            }
        }
        /// <summary>
        /// Relays a request for LDAP entries for messageId to the agent's Entries path.
        /// </summary>
        [HttpGet]
        [Route("api/rest/ldap/entries")]
        public async Task<IHttpActionResult> GetLdapEntries(string messageId)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // The result's status becomes the response status, as in the connection test.
                var result =
                    await
                        _taLdapIntegrationHelper.LoadLdapResponseAsync(sessionContext, $"{_serviceUrl}{_postLdapEntries}?messageId={messageId}").ConfigureAwait(false);
                return ResponseMessage(Request.CreateResponse(result.status, result));
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-LDAP-012",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), messageId),
                                    ex,
                                    "TALdapController - Exception Occurred While Getting ladp entries.");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to get ladp Entries -Exception : {ex.Message}" })
                    .response;
            }
        }
        /// <summary>
        /// Relays an entry-properties request to the agent's EntryProperties path.
        /// </summary>
        [HttpGet]
        [Route("api/rest/ldap/entryproperties")]
        public async Task<IHttpActionResult> GetLdapEntryProperties(string messageId)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // Unlike GetRecordProperties, this call sends no request body; only the messageId
                // travels in the query string.
                var result =
                    await
                        _taLdapIntegrationHelper.LoadLdapResponseAsync(sessionContext, $"{_serviceUrl}{_postLdapEntryProperties}?messageId={messageId}").ConfigureAwait(false)
                        ;
                return ResponseMessage(Request.CreateResponse(result.status, result));
            }
            catch (Exception ex)
            {
                // The interpolated string has no placeholders, so the logged text is fixed.
                _logAccess.LogError("APP-LDAP-012",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), messageId),
                                    ex,
                                    $"TALdapController - Exception Occurred While Getting Entry Properties.");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to get entry properties -Exception : {ex.Message}" }).response;
            }
        }
        /// <summary>
        /// Relays a directory-objects request to the agent's DirectoryObjects path.
        /// </summary>
        [HttpGet]
        [Route("api/rest/ldap/directoryobjects")]
        public async Task<IHttpActionResult> GetDirectoryObjects(string messageId)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // The URL uses the DirectoryObjects constant, so this route and the agent path
                // differ only in casing and prefix.
                var result =
                    await
                        _taLdapIntegrationHelper.LoadLdapResponseAsync(sessionContext, $"{_serviceUrl}{_postLdapDirectoryobjecy}?messageId={messageId}").ConfigureAwait(false);
                return ResponseMessage(Request.CreateResponse(result.status, result));
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-LDAP-012",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), messageId),
                                    ex,
                                    "TALdapController - Exception Occurred While Getting Directory Objects.");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to get Directory Objects -Exception : {ex.Message}" })
                    .response;
            }
        }

        /// <summary>
        /// Relays a preview-data request to the agent's PreviewData path.
        /// </summary>
        [HttpGet]
        [Route("api/rest/ldap/previewdata")]
        public async Task<IHttpActionResult> GetPreviewData(string messageId)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // The same error path as the other GET relays applies if the agent call fails.
                var result =
                    await
                        _taLdapIntegrationHelper.LoadLdapResponseAsync(sessionContext, $"{_serviceUrl}{_postPreviewData}?messageId={messageId}").ConfigureAwait(false);
                return ResponseMessage(Request.CreateResponse(result.status, result));
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-LDAP-012",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), messageId),
                                    ex,
                                    "TALdapController - Exception Occurred While Getting Preview Data.");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to get preview data -Exception : {ex.Message}" }).response;
            }
        }
        /// <summary>
        /// The only POST relay. The body DTO carries messageId and is also forwarded to the agent.
        /// </summary>
        [HttpPost]
        [Route("api/rest/ldap/recordpropertydetails")]
        public async Task<IHttpActionResult> GetRecordProperties(RecordPropertiesRequestDTO requestdto)
        {
            // messageId is read from the body before the try block. A null body throws here and is
            // not handled by the catch below.
            string messageId = requestdto.MessageId;
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // Uses the helper overload that takes a payload, so the whole requestdto is sent
                // alongside the messageId in the URL.
                var result = await
                        _taLdapIntegrationHelper.LoadLdapResponseAsync(sessionContext,
                            $"{_serviceUrl}{_postRecordProperties}?messageId={messageId}", requestdto)
                        .ConfigureAwait(false);
                return ResponseMessage(Request.CreateResponse(result.status, result));
            }
            catch (Exception ex)
            {
                // Logs under APP-LDAP-013, the one code here that separates record-property
                // failures from the APP-LDAP-012 relays.
                _logAccess.LogError("APP-LDAP-013",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), messageId),
                                    ex,
                                    "TALdapController - Exception Occurred While Getting Record Properties.");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to get Record Properties -Exception : {ex.Message}" }).response;
            }
        }

        /// <summary>
        /// Synchronous entry point for a sync request. All the work happens in ProcessLdapSync, and
        /// its result is returned unchanged.
        /// </summary>
        [HttpPost]
        [Route("api/rest/ldap/sync")]
        public IHttpActionResult PostLdapSyncRequest(LdapSyncRequestDto ldapSyncRequestDto)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // Any exception from ProcessLdapSync is logged as APP-LDAP-014 and mapped to
                // ISM_5000.
                return ProcessLdapSync(sessionContext, ldapSyncRequestDto);
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-LDAP-014",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()),
                                    ex,
                                    "TALdapController - Exception Occurred While Posting For Syncing Profiles .");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to process for ldap sync request -Exception : {ex.Message}" }).response;
            }
        }
        /// <summary>
        /// Stores the trusted agent wizard configuration. A missing recId inserts a new record; a
        /// present recId updates the existing one.
        /// </summary>
        [HttpPost]
        [Route("api/rest/ldapsettings/save")]
        public IHttpActionResult SaveWizardData(WizardDto wizardDto)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // The connection is disposed when the using block ends, on both the insert and the
                // update path.
                using (Connection cnn = new Connection(sessionContext))
                {
                    // JObject.Parse throws on malformed JSON, which the catch turns into ISM_5000.
                    // The indexer assignments below add any key that is absent, so the stored JSON
                    // always holds these six keys with empty values.
                    var jsonData = JObject.Parse(wizardDto.value);
                    jsonData["server"] = string.Empty;
                    jsonData["baseDn"] = string.Empty;
                    jsonData["userName"] = string.Empty;
                    jsonData["password"] = string.Empty;
                    jsonData["AuthType"] = string.Empty;
                    jsonData["EncryptionMethod"] = string.Empty;
                    string jsonString = jsonData.ToString();
                    // A null recId means a new record. An empty string does not count as null and
                    // goes to the update path.
                    if (wizardDto.recId == null)
                    {
                        // The record id is the policy id with hyphens removed; for example,
                        // "ab-12-cd" is stored as "ab12cd".
                        LdapService.InsertWizardData(
                            cnn,
                            wizardDto.policyId.Replace("-", ""),
                            wizardDto.name,
                            "Trusted Agent Config",
                            jsonString,
                            false
                        );
                        // Returns the policy id as the caller sent it, hyphens included, not the
                        // stripped value that was stored.
                        return Ok(wizardDto.policyId);
                    }
                    else
                    {
                        // Updates the existing record with the same fixed category text and flag
                        // as the insert.
                        LdapService.UpdateWizardData(cnn, wizardDto.recId, wizardDto.name, "Trusted Agent Config", jsonString, false);
                        // Echoes the recId the caller supplied.
                        return Ok(wizardDto.recId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-LDAP-014",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()),
                                    ex,
                                    "TALdapController - Exception Occurred While Saving TA Ldap Configuration .");
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to Save TA Ldap Configuration. -Exception : {ex.Message}" }).response;
            }

        }
        /// <summary>
        /// Runs a sync for a stored configuration. Checks run in order: the EnableTrustedAgent
        /// global setting, the policy lookup, agent installation with payload metadata, and the
        /// policy-updated flag. Only when all pass does it call ProcessLdapSync. Each failed check
        /// logs and throws, and the outer catch logs again and rethrows to the caller.
        /// </summary>
        public void PerformSynchronizationTA(string recId, string requestJson, ISessionContext sessionContext)
        {
            try
            {

                // Reads the feature flag named EnableTrustedAgent for this session.
                GlobalConstant globalConfiguration = GlobalConstants.getGlobalConstantByName("EnableTrustedAgent", sessionContext, true);

                // The comparison ignores case, so "true" or "TRUE" also enables the feature. A
                // null setting or any other value takes the else branch and throws.
                if (globalConfiguration != null && globalConfiguration.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    {
                        // Looks up the agent policy by the same recId that identifies the stored
                        // LDAP configuration.
                        TrustedAgentResponse trustedAgentResponse = _agentPolicyIntegrationHelper.GetPolicyById(
                            sessionContext,
                            recId
                        );
                        if (trustedAgentResponse != null)
                        {
                            // The policy content is JSON and is deserialized into the agent policy
                            // DTO.
                            AgentLdapPolicyDto agentDto = JsonConvert.DeserializeObject<AgentLdapPolicyDto>(
                                trustedAgentResponse.content
                            );
                            // The agent must be reported as installed and the payload metadata
                            // must be present. Either failing leads to the "not installed" error.
                            if (agentDto.IsAgentInstalled && agentDto.PayloadMetaData.IsNotNull())
                            {
                                var configuration = LdapService.GetLdapConfigurationByRecId(recId, sessionContext);
                                // A null configuration compares as not true and falls through to
                                // the sync branch. Only an explicit true flag blocks the sync.
                                if (configuration?.isPolicyUpdated == true)
                                {
                                    _logAccess.LogError(
                                        "APP-LDAP-014",
                                        SubSystemID.TRUSTED_AGENT,
                                        LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()),
                                        "TALdapController - Trusted Agent LDAP configuration is updated, " +
                                        "make sure to validate the changes for workflows to run without interruption."
                                    );
                                    // The outer catch logs this a second time under APP-LDAP-014
                                    // before rethrowing.
                                    throw new Exception(
                                        "Trusted Agent LDAP configuration is updated, make sure to validate the " +
                                        "changes for workflows to run without interruption");
                                }
                                else
                                {
                                    // Builds a sync request from the stored record id and request
                                    // JSON, with a new, empty filter set.
                                    LdapSyncRequestDto ldapSyncRequestDto = new LdapSyncRequestDto();

                                    ldapSyncRequestDto.RequestJson = requestJson;
                                    ldapSyncRequestDto.Ldapfilter = new LdapFilters();
                                    ldapSyncRequestDto.RecId = recId;
                                    // ProcessLdapSync's return value is discarded here. Callers
                                    // learn about problems only through exceptions.
                                    ProcessLdapSync(sessionContext, ldapSyncRequestDto);
                                }
                            }
                            else
                            {
                                _logAccess.LogError(
                                    "APP-LDAP-014",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()),
                                    "TALdapController - An Agent is not installed and running.");
                                throw new Exception("An Agent is not installed and running.");
                            }
                        }
                        else
                        {
                            _logAccess.LogError(
                                "APP-LDAP-014",
                                SubSystemID.TRUSTED_AGENT,
                                LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), "TALdapController - Policy does not exist.");
                            throw new Exception("Policy does not exist.");
                        }
                    }

                }
                else
                {
                    _logAccess.LogError(
                        "APP-LDAP-014",
                         SubSystemID.TRUSTED_AGENT,
                        LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()), "TALdapController - Enable Trusted Agent Feature is set to false. Please enable it to run Sync.");
                    throw new Exception("Enable Trusted Agent Feature is set to false. Please enable it to run Sync.");
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(
                    "APP-LDAP-014",
                     SubSystemID.TRUSTED_AGENT,
                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()),
                    ex,
                    "TALdapController - Exception Occurred While Performing Sync .");
                // A bare throw rethrows the exception with its original stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Blanks the connection and credential values in both the credential object and the
        /// settings dictionary. Domain is cleared only on the credentials, and baseDn only in the
        /// dictionary.
        /// </summary>
        private static void ClearSecuredFields(SaasDictionary<string, object> data, LdapCredentials credentials)
        {
            credentials.Server = string.Empty;
            credentials.UserName = string.Empty;
            credentials.Password = string.Empty;
            credentials.AuthType = string.Empty;
            credentials.EncryptionMethod = string.Empty;
            credentials.Domain = string.Empty;

            data["userName"] = string.Empty;
            data["server"] = string.Empty;
            data["password"] = string.Empty;
            data["baseDn"] = string.Empty;
            data["AuthType"] = string.Empty;
            data["EncryptionMethod"] = string.Empty;
        }

        /// <summary>
        /// Receives sync results posted back by the agent. It turns the serialized entries into
        /// SearchResultEntry lists keyed by node, reloads the sync settings from the request JSON,
        /// and passes everything to LdapService.SyncProfileData.
        /// </summary>
        [HttpPost]
        [Route("api/rest/ldap/syncresponse")]
        public IHttpActionResult GetLdapSyncResponse(SyncCustomResultDTO ldapSyncResponse)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // A missing body is logged and answered with 400, with no ISM_5000 body.
                if (ldapSyncResponse == null)
                {
                    _logAccess.LogError("APP-LDAP-015",
                    SubSystemID.TRUSTED_AGENT,
                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID()),
                    "TALdapController - Exception Occurred While Getting Syncing Profiles. Api responded with null.");
                    return ResponseMessage(Request.CreateResponse(HttpStatusCode.BadRequest));
                }
                _logAccess.LogInfo(ErrorCode.none.ToString(), SubSystemID.TRUSTED_AGENT,
                       LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), ldapSyncResponse?.RefId),
                       $"Trusted Agent sync  with agent id :- {ldapSyncResponse.TrustedAgentId}");
                SaasDictionary<string, object> data;
                LdapCredentials credentials;
                string node, filters, excludedObjects, excludedFilters;
                LdapService.BusinessObjectToLdapDirectoryMapping mappingInfo;
                Dictionary<string, List<SearchResultEntry>> syncResult = new Dictionary<string, List<SearchResultEntry>>();
                // A null SyncResult string makes the JSON call throw, and the catch below handles
                // it. A JSON literal null or an empty object leaves syncResult empty, and
                // processing continues.
                var defaultFileSync = JsonConvert.DeserializeObject<Dictionary<string,List<CustomSearchResultEntry>>>(ldapSyncResponse.SyncResult);
                if (defaultFileSync != null && defaultFileSync.Count > 0)
                {
                    // Each key is a node. Its entries are converted one by one, and the count per
                    // node is logged; for example, a node with 3 entries logs "Count 3".
                    foreach (var defaultSync in defaultFileSync)
                    {
                        List<SearchResultEntry> newSync = new List<SearchResultEntry>();
                        foreach (var sync in defaultSync.Value)
                        {
                            newSync.Add(sync.ToSearchResultEntry());
                        }
                        _logAccess.LogInfo(ErrorCode.none.ToString(), SubSystemID.TRUSTED_AGENT,
                                            LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), ldapSyncResponse?.RefId),
                                            $"Trusted Agent Sync Profile for {ldapSyncResponse.RefId} : Node{defaultSync.Key} : Count {newSync.Count}");
                        // The keys come from a dictionary, so Add never sees a duplicate here.
                        syncResult.Add(defaultSync.Key, newSync);
                    }
                }
                LadpSyncResults results = new LadpSyncResults()
                {
                    SyncResult = syncResult
                };
            // Rebuilds the credentials, node, filters, exclusions and field mapping from the
            // request JSON that the agent echoed back, not from anything stored in this
            // controller.
            LdapService.SyncSettings(ldapSyncResponse.RequestJson, sessionContext, out data, out credentials, out node, out filters, out excludedObjects, out mappingInfo, out excludedFilters);
            LdapFilters ldapFilters = new LdapFilters();
            ldapFilters.LdapCredentials = credentials;
            ldapFilters.Node = node;
            ldapFilters.ExcludedObjects = excludedObjects;
            ldapFilters.MappingField = mappingInfo.DirectoryIdField;
            ldapFilters.Filters = filters;
            // The setting name comes from the data dictionary returned above. RefId is passed
            // twice, once as the first argument and once near the end, alongside the agent id.
            LdapService.SyncProfileData(ldapSyncResponse.RefId, data["settingName"].ToString(), credentials, node, filters,
                                            excludedObjects, mappingInfo, excludedFilters, sessionContext, results, ldapSyncResponse.RefId, ldapSyncResponse.TrustedAgentId
                                            );
                // Success returns a 200 with no body.
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK));
            }
            catch (Exception ex)
            {
                _logAccess.LogError("APP-LDAP-015",
                                    SubSystemID.TRUSTED_AGENT,
                                    LoggingContext.FromTrustedAgentContext(sessionContext.ApplicationID(), ldapSyncResponse?.RefId),
                                    ex,
                                    "TALdapController - Exception Occurred While Getting Syncing Profiles.");
                // A failure anywhere in the conversion or sync is reported as ISM_5000 and logged
                // with the RefId, if one was received.
                return new CustomExceptionHandler("ISM_5000", new[] { $"Unable to update Sync Results with Ldap Import table. Exception : {ex.Message}" })
                    .response;
            }
        }
        /// <summary>
        /// Get's fields , groups and dataTypes for binding on Trusted Agent Tree Control for Field Mapping
        /// </summary>
        [HttpGet]
        [Route("api/rest/ldap/getfieldstreedata")]
        public async Task<IHttpActionResult> GetFieldsTreeData(string messageId)
        {
            // The session context is read but not used by the rest of this method.
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            Collection<LdapItem> collLdapItems = new Collection<LdapItem>();
            try
            {
                // Serializes an empty collection, so the action always returns the JSON text "[]"
                // wrapped as a string.
                var jsonItems = JsonConvert.SerializeObject(collLdapItems);
                return Ok(jsonItems);


            }
            catch (Exception)
            {
            }
            // Reached only if serialization throws; the catch above swallows the exception, and an
            // empty 200 is returned instead.
            return Ok();
        }
    }
}
