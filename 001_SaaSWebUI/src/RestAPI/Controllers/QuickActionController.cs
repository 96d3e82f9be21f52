/*
 * Runs quick actions and saves business-object data for the session attached to each request, and
 * also exposes lookup and broadcast endpoints. POST, PUT, PATCH and DELETE follow one path. Each
 * reads the JSON body into a QuickActionRequestModel and checks the ODataDataSource request
 * property against validateControl. It then passes the data and action parameters to
 * SaveBatch.SaveDataExecuteAction, and may convert field values through the form named in
 * userParams. Finally it flattens the result with MapSaveAndActionResponseToDictionary and filters
 * it through ApplyQueries. PUT, PATCH and DELETE also require the first data item's op to match
 * the verb, while POST alone copies PureValues over submitted values for tenants whose feature
 * state is Disabled. Failures are mapped to CustomExceptionHandler responses, and most of them are
 * also logged and reported to telemetry.
 */
using System.Web;
using System.Web.Http;
using SaaS.Shared.Telemetry;
using System.Collections.Generic;
using System;
using DataLayer;
using DataLayer.Conversions;
using System.Linq;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Action;
using System.Net;
using System.Net.Http;
using ServiceManager.Logging;
using SaaS.WebUI.RestAPI.Interfaces;
using Autofac;
using Autofac.Core;
using SaaS.WebUI.RestAPI.DataAccessFacade;
using SaaS.Shared;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.MyShelf;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.RestAPI.Helpers;
using ServiceManager.MyItems;
using SaaS.WebUI.RestAPI.Container;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.ServiceHelpers.SocialIT;
using CentralConfig.Contract;

namespace SaaS.WebUI.RestAPI.Controllers
{
    /// <summary>
    /// API controller to expose limited operations on quick actions and instances
    /// </summary>
    public class QuickActionController : ApiController
    {
        /// <summary>
        /// Resolved once per controller instance from the static container. Static fields are
        /// initialized before any instance field initializer runs, so container is already set here
        /// even though it is declared below.
        /// </summary>
        public IApiTelemetry apiTelemetry = container.Resolve<IApiTelemetry>();
        /// <summary>
        /// Post uses this helper only to read the tenant's feature state, which decides whether
        /// PureValues are copied over submitted values.
        /// </summary>
        public UpdateBusinessObjectHelper updateBusinessObjectHelper = new UpdateBusinessObjectHelper();
        /// <summary>
        /// Built once and shared by every instance of this controller; each instance only resolves
        /// services from it.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        /// <summary>
        /// A new logger is created for each controller instance; every handler below logs through
        /// it.
        /// </summary>
        LogAccess _logger = new LogAccess();

        /// <summary>
        /// Handles a combined save and/or quick-action request. Unlike PUT, PATCH and DELETE, it
        /// does not check each data item's op. It is the only handler that, for Disabled tenants,
        /// replaces submitted values with their PureValues counterparts before saving. It also sets
        /// the session language when nothing is to be saved.
        /// </summary>
        public IHttpActionResult Post()
        {
            // These reads sit outside the try block. A missing key or a value of another type
            // therefore propagates out of the action instead of reaching the catch below, and the
            // same holds for the other verb handlers.
            string odataDataSource = (string)Request.Properties["ODataDataSource"];
            var sessionContext = (SessionContext)Request.Properties[ContextConst.SessionContext];
            // Computed once before parsing. Both the prompt loop and the data loop below compare
            // against TenantFeatureState.Disabled, so both see the same state.
            TenantFeatureState tenantFeatureState = updateBusinessObjectHelper.FeatureState(sessionContext.ApplicationID());
            try
            {
                // Blocks on the asynchronous body read. The handler stays synchronous because it
                // returns IHttpActionResult directly.
                string payload = Request.Content.ReadAsStringAsync().Result;
                // A body of only spaces or newlines is treated the same as an empty one and
                // produces the "Missing Payload" response. On this POST path no telemetry event is
                // pushed for it.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in POST Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Missing Payload" }).response;
                }

                var payloadDict = new QuickActionRequestModel();
                try
                {
                    // Any deserialization exception is caught here and answered with "Invalid
                    // Request Body" under ISM_4000, so malformed JSON never reaches the outer
                    // ISM_5000 handler.
                    payloadDict = JsonSerializer.Instance.Deserialize<QuickActionRequestModel>(payload);
                }
                catch (Exception)
                {
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in POST Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Request Body" }).response;
                };

                bool shouldSave = payloadDict.ShouldSave;
                var actionId = payloadDict.ActionParams?.FormParams?.actionId;
                ActionParams actionParams = payloadDict.ActionParams;
                List<PromptData> promptParams = payloadDict.PromptParams;

                var executeAction = new ExecuteAction();
                // Looked up per tenant from the application ID and passed unchanged into
                // SaveBatch.SaveDataExecuteAction.
                var attachmentsConfiguration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                SaveAndActionResponse response = new SaveAndActionResponse();
                // Passed to SaveBatch as null; nothing in this handler fills it.
                Dictionary<string, ChangeLogState> changeLogStates = null;
                SerializableDictionary<string, SaveDataItem> data = payloadDict.data;

                // The resource check runs after the body has been parsed. A request with both a
                // bad body and an unknown data source therefore gets the body error, not the
                // ISM_4004 resource error.
                if (!validateControl(odataDataSource))
                {
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Path Error : QuickActionController - Unknown Response in POST Endpoint", null);
                    return new CustomExceptionHandler("ISM_4004", new string[] { "Resource not available." }).response;
                }

                // For Disabled tenants, each prompt's Value is overwritten with its PureValues.
                // For example, a prompt with Value "Act" and PureValues "Active" is sent on as
                // "Active". Prompts whose PureValues are null keep their Value.
                if (promptParams != null && tenantFeatureState == TenantFeatureState.Disabled)
                {
                    foreach (PromptData value in promptParams)
                    {
                        if (value?.PureValues != null)
                        {
                            value.Value = value?.PureValues;
                        }
                    }
                }
                // For each data item, a "PureValues" entry holding a Dictionary<string, object>
                // overwrites the item's own values, but only for keys that already exist there.
                // The entry is skipped when that dictionary is null. For example, values
                // {Status:"Act", PureValues:{Status:"Active", Extra:1}} ends with Status "Active",
                // and Extra is not added.
                if (data != null)
                {
                    foreach (KeyValuePair<string, SaveDataItem> entry in data)
                    {
                        // ToList takes a snapshot of the values, so the writes below can change
                        // the dictionary without invalidating this loop's enumerator.
                        foreach (var kvp in entry.Value.values.ToList())
                        {
                            if (kvp.Key == "PureValues" && tenantFeatureState == TenantFeatureState.Disabled)
                            {
                                // The as-cast yields null when PureValues holds another type. The
                                // foreach then throws, and the request ends in the outer catch
                                // with ISM_5000.
                                foreach (KeyValuePair<string, object> value in kvp.Value as Dictionary<string, object>)
                                {
                                    // Uses the key found in values rather than the PureValues key.
                                    // A default KeyValuePair has a null Key, which is how a
                                    // missing field is detected and skipped.
                                    var key = entry.Value.values.FirstOrDefault(f => f.Key == value.Key).Key;
                                    if (key != null) entry.Value.values[key] = value.Value;
                                }
                            }
                        }
                    }
                    // A top-level data entry keyed "PureValues" is removed whatever the feature
                    // state, so it is never saved as an object. This happens after the loop, so
                    // the dictionary is not modified while it is being enumerated.
                    var filePureValueKey = data.FirstOrDefault(f => f.Key == "PureValues").Key;
                    if (filePureValueKey != null)
                    {
                        data.Remove(filePureValueKey);
                    }

                }
                // The culture cookie and the session language pack are read from
                // HttpContext.Current. Both become null when there is no current context, request,
                // cookie or item.
                var cultureValue = HttpContext.Current?.Request?.Cookies[ContextConst.CultureCookie]?.Value;
                var differentLanguagePackage = HttpContext.Current?.Items[ContextConst.SessionLanguagePack]?.ToString();

                // When only an action runs without saving, the session language is set from the
                // cookie first. For Disabled tenants, the form's clientData objects then get the
                // same PureValues-over-Values copy that the data items received above.
                if (!shouldSave)
                {
                    sessionContext.SetLanguage(cultureValue, differentLanguagePackage);
                    if (tenantFeatureState == TenantFeatureState.Disabled)
                    {
                        if (actionParams != null)
                        {
                            if (actionParams.FormParams?.clientData?.Objects?.Count > 0)
                            {
                                foreach (KeyValuePair<string, DataObject> kvp in actionParams != null ? actionParams.FormParams?.clientData?.Objects : null)
                                {
                                    // An object entry whose value is null is skipped, because the
                                    // null-conditional makes the comparison false.
                                    if (kvp.Value?.PureValues.Count > 0)
                                    {
                                        foreach (KeyValuePair<string, object> purevalue in kvp.Value.PureValues)
                                        {
                                            var key = kvp.Value.Values.FirstOrDefault(f => f.Key == purevalue.Key).Key;
                                            // Writes back into the object's Values while the loops
                                            // enumerate Objects and PureValues. Values is
                                            // enumerated only inside FirstOrDefault, which
                                            // finishes before the write.
                                            if (key != null) actionParams.FormParams.clientData.Objects[kvp.Key].Values[key] = purevalue.Value;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }

                // One call performs the save and/or runs the action, depending on shouldSave, data
                // and actionParams. Every branch below reads its result.
                response = SaveBatch.SaveDataExecuteAction(sessionContext, shouldSave, data, actionParams, executeAction, attachmentsConfiguration, promptParams, changeLogStates);

                if (response != null && response.status != null)
                {
                    if (response.status == "prompt")
                    {
                        var exceptions = new List<string>();
                        if (response.promptParams.Any())
                        {
                            foreach (var prompt in response.promptParams)
                            {
                                exceptions.Add("'" + prompt.FieldName + "'" + " not found in PromptParams");
                            }
                        }

                    }
                    // An "error" status with no messages falls through and is returned like a
                    // success, with the errors property inside the mapped dictionary.
                    if (response.status == "error")
                    {
                        if (response.errors.errorMessages != null && response.errors.errorMessages.Count > 0)
                        {
                            _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Response Error: QuickActionController - Exception Occurred in POST Endpoint", null);
                            return new CustomExceptionHandler("ISM_4000", response.errors.errorMessages.ToArray()).response;
                        }
                    }
                }

                // userParams must be a Dictionary<string, object> for these casts to succeed. The
                // form conversion is attempted only when it holds a "formName" key.
                if (actionParams?.FormParams?.userParams != null && ((Dictionary<string, object>)actionParams.FormParams.userParams).ContainsKey("formName"))
                {
                    string formName = ((Dictionary<string, object>)actionParams.FormParams.userParams)["formName"].ToString();
                    try
                    {
                        // Any failure here, including the "Inconsistent FormName" exception thrown
                        // by the helper, is turned into the localized "Failed to update FormName"
                        // message. It does not fall through to the ISM_5000 catch.
                        UpdateResponseAccourdingToFormName(response, formName, sessionContext);

                    }
                    catch (Exception ex)
                    {
                        var exceptionMessage = S._S("Failed to update FormName to {0}", formName);
                        _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Form Update Failure", null);
                        return new CustomExceptionHandler("ISM_4000", new string[] { exceptionMessage }).response;
                    }
                }
                // convert save response to dictionary
                var responseDict = MapSaveAndActionResponseToDictionary(response);
                try
                {

                    // Reads the query pairs stored under this property key. If the key is missing,
                    // or ApplyQueries throws (for example on a repeated $select), the catch adds
                    // queryError and the unfiltered dictionary is returned.
                    var queryParams = ((KeyValuePair<string, string>[])Request.Properties["MS_QueryNameValuePairs"]).ToList();
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.OK, null, false);
                    return Ok(ApplyQueries(responseDict, queryParams));

                }
                catch (Exception)
                {
                    // Adds an extra key to the response rather than failing the request. The
                    // caller therefore still gets every mapped property along with the query error
                    // marker.
                    responseDict["queryError"] = new[] { "Query could not be handled" };
                }

                // Reached only after query handling failed. It reports the same OK telemetry as
                // the filtered path.
                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.OK, null, false);
                return Ok(responseDict);
            }
            catch (Exception ex)
            {
                // Any other exception raised after the session context was read ends here. It
                // reports InternalServerError to telemetry and logs the exception with its stack.
                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Exception Occurred in POST Endpoint", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }
        /// <summary>
        /// Creates objects through the same flow as POST, but first requires the first data item's
        /// op to be "insert". It skips the PureValues copying and the language setup. When query
        /// handling succeeds the body goes out through Ok; only the fallback after a query failure
        /// uses an explicit Created status.
        /// </summary>
        public IHttpActionResult Put()
        {
            string odataDataSource = (string)Request.Properties["ODataDataSource"];
            // Cast to ISessionContext, not SessionContext. This handler never calls the
            // feature-state helper.
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                string payload = Request.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(payload))
                {
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PUT Endpoint", null);
                    // Unlike POST, this handler pushes a telemetry event, with status BadRequest,
                    // for every early rejection.
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Missing Payload" }).response;
                }

                var payloadDict = new QuickActionRequestModel();
                try
                {
                    payloadDict = JsonSerializer.Instance.Deserialize<QuickActionRequestModel>(payload);
                }
                catch (Exception)
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PUT Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Request Body" }).response;
                };

                bool shouldSave = payloadDict.ShouldSave;
                var actionId = payloadDict.ActionParams?.FormParams?.actionId;
                ActionParams actionParams = payloadDict.ActionParams;
                List<PromptData> promptParams = payloadDict.PromptParams;

                var executeAction = new ExecuteAction();
                var attachmentsConfiguration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                SaveAndActionResponse response = new SaveAndActionResponse();
                Dictionary<string, ChangeLogState> changeLogStates = null;
                SerializableDictionary<string, SaveDataItem> data = payloadDict.data;

                try
                {
                    // Only the first value in the dictionary's enumeration order is checked; later
                    // items are not compared. A null or empty data makes this line throw, and the
                    // catch below returns "Invalid data error."
                    var operation = data.Values.FirstOrDefault().op;
                    // The comparison is ordinal and case-sensitive, so "Insert" is rejected. The
                    // rejected op is echoed in the message, e.g. "update operation not supported.
                    // Check Request METHOD."
                    if (operation != "insert")
                    {
                        apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                        _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PUT Endpoint", null);
                        return new CustomExceptionHandler("ISM_4000", new string[] { operation + " operation not supported. Check Request METHOD." }).response;
                    }
                }
                catch (Exception)
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PUT Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid data error." }).response;
                }


                // Runs after the op check, so a request with a wrong op and an unknown data source
                // gets the op error.
                if (!validateControl(odataDataSource))
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Path Error: QuickActionController - Unknown Resource in PUT Endpoint", null);
                    return new CustomExceptionHandler("ISM_4004", new string[] { "Resource not available." }).response;
                }

                // Receives data exactly as deserialized; the PureValues handling from POST does
                // not apply here.
                response = SaveBatch.SaveDataExecuteAction(sessionContext, shouldSave, data, actionParams, executeAction, attachmentsConfiguration, promptParams, changeLogStates);
                if (response != null && response.status != null)
                {
                    if (response.status == "prompt")
                    {
                        var exceptions = new List<string>();
                        if (response.promptParams.Any())
                        {
                            foreach (var prompt in response.promptParams)
                            {
                                exceptions.Add("'" + prompt.FieldName + "'" + " not found in PromptParams");
                            }
                        }

                    }
                    // As in POST, an "error" status without messages continues to the success
                    // path.
                    if (response.status == "error")
                    {
                        if (response.errors.errorMessages != null && response.errors.errorMessages.Count > 0)
                        {
                            apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                            _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Response Error: QuickActionController - Exception Occurred in PUT Endpoint", null);
                            return new CustomExceptionHandler("ISM_4000", response.errors.errorMessages.ToArray()).response;
                        }
                    }
                }

                // Same form-name conversion as POST. Its failures return the localized form-update
                // message with a BadRequest telemetry event.
                if (actionParams?.FormParams?.userParams != null && ((Dictionary<string, object>)actionParams.FormParams.userParams).ContainsKey("formName"))
                {
                    string formName = ((Dictionary<string, object>)actionParams.FormParams.userParams)["formName"].ToString();
                    try
                    {
                        UpdateResponseAccourdingToFormName(response, formName, sessionContext);

                    }
                    catch (Exception ex)
                    {
                        var exceptionMessage = S._S("Failed to update FormName to {0}", formName);
                        apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                        _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Form Update Failure", null);
                        return new CustomExceptionHandler("ISM_4000", new string[] { exceptionMessage }).response;
                    }
                }
                // convert save response to dictionary
                var responseDict = MapSaveAndActionResponseToDictionary(response);
                try
                {

                    // A failure in reading the query pairs or applying them is caught below. The
                    // handler then still succeeds with an added queryError key.
                    var queryParams = ((KeyValuePair<string, string>[])Request.Properties["MS_QueryNameValuePairs"]).ToList();
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.Created, null, false);
                    return Ok(ApplyQueries(responseDict, queryParams));

                }
                catch (Exception)
                {
                    // Marks the query failure in the body before the Created response below.
                    responseDict["queryError"] = new[] { "Query could not be handled" };
                }

                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.Created, null, false);
                // The only success path in this handler that sets the status explicitly to
                // Created, with the unfiltered dictionary as the body.
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.Created, responseDict));
            }
            catch (Exception ex)
            {
                // Catches everything not handled above, including failures inside SaveBatch, and
                // answers with ISM_5000.
                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Exception Occurred in PUT Endpoint", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }

        }

        /// <summary>
        /// Updates objects through the same flow as PUT, requiring the first data item's op to be
        /// "update". Telemetry records NoContent, but both success paths return the body through
        /// Ok.
        /// </summary>
        public IHttpActionResult Patch()
        {
            string odataDataSource = (string)Request.Properties["ODataDataSource"];
            // Cast to ISessionContext; the feature state is not consulted in this handler.
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                string payload = Request.Content.ReadAsStringAsync().Result;
                // Whitespace-only bodies count as missing, as in the other verbs.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PATCH Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Missing Payload" }).response;
                }

                var payloadDict = new QuickActionRequestModel();
                try
                {
                    // Parse failures are answered here with "Invalid Request Body" and never reach
                    // the outer catch.
                    payloadDict = JsonSerializer.Instance.Deserialize<QuickActionRequestModel>(payload);
                }
                catch (Exception)
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PATCH Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Request Body" }).response;
                };

                bool shouldSave = payloadDict.ShouldSave;
                var actionId = payloadDict.ActionParams?.FormParams?.actionId;
                ActionParams actionParams = payloadDict.ActionParams;
                List<PromptData> promptParams = payloadDict.PromptParams;

                var executeAction = new ExecuteAction();
                var attachmentsConfiguration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                SaveAndActionResponse response = new SaveAndActionResponse();
                Dictionary<string, ChangeLogState> changeLogStates = null;
                SerializableDictionary<string, SaveDataItem> data = payloadDict.data;

                try
                {
                    // Only the first item's op is compared. Null or empty data throws and leads to
                    // "Invalid data error."
                    var operation = data.Values.FirstOrDefault().op;
                    // Case-sensitive, so only the exact lowercase "update" passes.
                    if (operation != "update")
                    {
                        apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                        _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PATCH Endpoint", null);
                        return new CustomExceptionHandler("ISM_4000", new string[] { operation + " operation not supported. Check Request METHOD." }).response;
                    }
                }
                catch (Exception)
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in PATCH Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid data error." }).response;
                }


                // Checked after the op so that method mismatches are reported first.
                if (!validateControl(odataDataSource))
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Path Error: QuickActionController - Unknown Resource in PATCH Endpoint", null);
                    return new CustomExceptionHandler("ISM_4004", new string[] { "Resource not available." }).response;
                }

                // Same call as the other verbs, with data passed through unchanged.
                response = SaveBatch.SaveDataExecuteAction(sessionContext, shouldSave, data, actionParams, executeAction, attachmentsConfiguration, promptParams, changeLogStates);
                if (response != null && response.status != null)
                {
                    if (response.status == "prompt")
                    {
                        var exceptions = new List<string>();
                        if (response.promptParams.Any())
                        {
                            foreach (var prompt in response.promptParams)
                            {
                                exceptions.Add("'" + prompt.FieldName + "'" + " not found in PromptParams");
                            }
                        }

                    }
                    // Only an "error" status carrying at least one message stops the request here.
                    if (response.status == "error")
                    {
                        if (response.errors.errorMessages != null && response.errors.errorMessages.Count > 0)
                        {
                            apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                            _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Response Error: QuickActionController - Exception Occurred in PATCH Endpoint", null);
                            return new CustomExceptionHandler("ISM_4000", response.errors.errorMessages.ToArray()).response;
                        }
                    }
                }

                // Form conversion runs only when userParams contains formName.
                if (actionParams?.FormParams?.userParams != null && ((Dictionary<string, object>)actionParams.FormParams.userParams).ContainsKey("formName"))
                {
                    string formName = ((Dictionary<string, object>)actionParams.FormParams.userParams)["formName"].ToString();
                    try
                    {
                        UpdateResponseAccourdingToFormName(response, formName, sessionContext);

                    }
                    catch (Exception ex)
                    {
                        var exceptionMessage = S._S("Failed to update FormName to {0}", formName);
                        apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                        _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Form Update Failure", null);
                        return new CustomExceptionHandler("ISM_4000", new string[] { exceptionMessage }).response;
                    }
                }
                // convert save response to dictionary
                var responseDict = MapSaveAndActionResponseToDictionary(response);
                try
                {

                    // Query failures fall back to the unfiltered dictionary with queryError added.
                    var queryParams = ((KeyValuePair<string, string>[])Request.Properties["MS_QueryNameValuePairs"]).ToList();
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.NoContent, null, false);
                    return Ok(ApplyQueries(responseDict, queryParams));

                }
                catch (Exception)
                {
                    // Adds the query failure marker before the fallback return.
                    responseDict["queryError"] = new[] { "Query could not be handled" };
                }

                // Fallback success path after a query failure; the body still goes out through Ok.
                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.NoContent, null, false);
                return Ok(responseDict);
            }
            catch (Exception ex)
            {
                // Catches any remaining exception and answers with ISM_5000.
                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Exception Occurred in PATCH Endpoint", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }

        }

        /// <summary>
        /// Deletes objects through the same flow as PATCH, requiring the first data item's op to be
        /// "delete". A body is mandatory even for this verb, because the objects and op come from
        /// the payload.
        /// </summary>
        public IHttpActionResult Delete()
        {
            string odataDataSource = (string)Request.Properties["ODataDataSource"];
            // Cast to ISessionContext, as in PUT and PATCH.
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                string payload = Request.Content.ReadAsStringAsync().Result;
                // A DELETE without a body is rejected with "Missing Payload".
                if (string.IsNullOrWhiteSpace(payload))
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in DELETE Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Missing Payload" }).response;
                }

                var payloadDict = new QuickActionRequestModel();
                try
                {
                    // Parse failures are answered here with "Invalid Request Body".
                    payloadDict = JsonSerializer.Instance.Deserialize<QuickActionRequestModel>(payload);
                }
                catch (Exception)
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in DELETE Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Request Body" }).response;
                };

                bool shouldSave = payloadDict.ShouldSave;
                var actionId = payloadDict.ActionParams?.FormParams?.actionId;
                ActionParams actionParams = payloadDict.ActionParams;
                List<PromptData> promptParams = payloadDict.PromptParams;

                var executeAction = new ExecuteAction();
                var attachmentsConfiguration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                SaveAndActionResponse response = new SaveAndActionResponse();
                Dictionary<string, ChangeLogState> changeLogStates = null;
                SerializableDictionary<string, SaveDataItem> data = payloadDict.data;

                try
                {
                    // Only the first item's op is compared. Null or empty data throws and leads to
                    // "Invalid data error."
                    var operation = data.Values.FirstOrDefault().op;
                    // Case-sensitive, so only the exact lowercase "delete" passes.
                    if (operation != "delete")
                    {
                        apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                        _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in DELETE Endpoint", null);
                        return new CustomExceptionHandler("ISM_4000", new string[] { operation + " operation not supported. Check Request METHOD." }).response;
                    }
                }
                catch (Exception)
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Payload Error: QuickActionController - Incorrect Payload in DELETE Endpoint", null);
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid data error." }).response;
                }


                // Checked after the op check, as in PUT and PATCH.
                if (!validateControl(odataDataSource))
                {
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                    _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Path Error: QuickActionController - Unknown Resource in DELETE Endpoint", null);
                    return new CustomExceptionHandler("ISM_4004", new string[] { "Resource not available." }).response;
                }

                // Same save-and-action call as the other verbs.
                response = SaveBatch.SaveDataExecuteAction(sessionContext, shouldSave, data, actionParams, executeAction, attachmentsConfiguration, promptParams, changeLogStates);
                if (response != null && response.status != null)
                {
                    if (response.status == "prompt")
                    {
                        var exceptions = new List<string>();
                        if (response.promptParams.Any())
                        {
                            foreach (var prompt in response.promptParams)
                            {
                                exceptions.Add("'" + prompt.FieldName + "'" + " not found in PromptParams");
                            }
                        }

                    }
                    // Only an "error" status carrying messages stops the request here.
                    if (response.status == "error")
                    {
                        if (response.errors.errorMessages != null && response.errors.errorMessages.Count > 0)
                        {
                            apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                            _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), "Response Error: QuickActionController - Exception Occurred in DELETE Endpoint", null);
                            return new CustomExceptionHandler("ISM_4000", response.errors.errorMessages.ToArray()).response;
                        }
                    }
                }

                // Form conversion runs only when userParams contains formName.
                if (actionParams?.FormParams?.userParams != null && ((Dictionary<string, object>)actionParams.FormParams.userParams).ContainsKey("formName"))
                {
                    string formName = ((Dictionary<string, object>)actionParams.FormParams.userParams)["formName"].ToString();
                    try
                    {
                        UpdateResponseAccourdingToFormName(response, formName, sessionContext);

                    }
                    catch (Exception ex)
                    {
                        var exceptionMessage = S._S("Failed to update FormName to {0}", formName);
                        apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                        _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Form Update Failure", null);
                        return new CustomExceptionHandler("ISM_4000", new string[] { exceptionMessage }).response;
                    }
                }
                // convert save response to dictionary
                var responseDict = MapSaveAndActionResponseToDictionary(response);
                try
                {

                    // Query failures fall back to the unfiltered dictionary with queryError added.
                    var queryParams = ((KeyValuePair<string, string>[])Request.Properties["MS_QueryNameValuePairs"]).ToList();
                    apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.NoContent, null, false);
                    return Ok(ApplyQueries(responseDict, queryParams));

                }
                catch (Exception)
                {
                    // Adds the query failure marker before the fallback return.
                    responseDict["queryError"] = new[] { "Query could not be handled" };
                }

                // Fallback success path after a query failure; it returns through Ok like the
                // filtered path.
                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Post.ToString(), HttpStatusCode.NoContent, null, false);
                return Ok(responseDict);
            }
            catch (Exception ex)
            {
                // Catches any remaining exception and answers with ISM_5000.
                apiTelemetry.PushServerEvent(sessionContext, odataDataSource, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05401", SubSystemID.OData, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "QuickActionController - Exception Occurred in DELETE Endpoint", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Runs one quick action by id against a business object given in the route, with no
        /// request body. Success is an empty 200 response. Action errors are returned as ISM_4000
        /// with the action's own messages.
        /// </summary>
        [HttpPost]
        [Route("api/rest/ExecuteQuickaction/{businessobject}/{quickactionId}")]
        public IHttpActionResult ExecuteQuickActionById(string businessobject, string quickactionId)
        {
            // Read before the try block, so a missing or mistyped session property is not caught
            // below.
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                // Both route values must be non-empty. This rejection is neither logged nor
                // reported to telemetry.
                if (string.IsNullOrEmpty(quickactionId) || string.IsNullOrEmpty(businessobject))
                {
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Quick action Id or business object name specified" }).response;
                }
                // The last argument is passed as null, unlike the verb handlers, which supply
                // prompt parameters and data through SaveBatch.
                SaveAndActionResponse response = RunAction.Run(quickactionId, businessobject, sessionContext, new ExecuteAction(), null);
                // A null response or null errors leaves exceptions null. The Count comparison is
                // then false and the request succeeds.
                var exceptions = response?.errors?.errorMessages;
                if (exceptions?.Count > 0)
                {
                    // The messages are joined only to build a loggable exception. For example,
                    // ["A", "B"] is logged as "A,B", while the client receives them as separate
                    // entries.
                    var ex = new Exception(string.Join(",", exceptions));
                    _logger.LogError(SubSystemID.RestApi, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), ex, $"RestApi.{nameof(ExecuteQuickActionById)} failed for tenant {sessionContext.ApplicationID()} and quick action '{quickactionId}': {ex.Message}.", null);
                    return new CustomExceptionHandler("ISM_4000", exceptions.ToArray()).response;
                }

                // Logged at debug level and only for successful runs.
                _logger.LogDebug("QuickActions", SubSystemID.RestApi, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), $"RestAPI.{nameof(ExecuteQuickActionById)} Tenant:{sessionContext.ApplicationID()}" + " - QuickAction ID - " + quickactionId, null);

                return Ok();
            }
            catch (Exception e)
            {
                // The exception message is logged and also returned to the client inside the
                // ISM_5000 response.
                _logger.LogError(SubSystemID.RestApi, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), e, $"RestApi.{nameof(ExecuteQuickActionById)} failed for tenant {sessionContext.ApplicationID()} and quick action '{quickactionId}': {e.Message}.", null);
                return new CustomExceptionHandler("ISM_5000", new string[] { e.Message }).response;
            }
        }

        /// <summary>
        /// Returns quick actions matching keywords for a business object. Nothing here catches
        /// exceptions, so a failure goes to the Web API pipeline instead of CustomExceptionHandler.
        /// actionType comes from the last route segment and is null when left out.
        /// </summary>
        [HttpGet]
        [Route("api/rest/GetQuickActionsByKeywords/{businessobject}/{keywords}/{actionType}")]
        public IHttpActionResult GetQuickActionsByKeywords(string businessobject, string keywords, QuickActionType? actionType = default(QuickActionType?))
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // Builds the name passed to the lookup. "Incident" becomes "Incident#", and
            // "Incident__Sub" becomes "Incident#Sub". Every "__" is replaced, so "A__B__C" becomes
            // "A#B#C", and no trailing "#" is added when any "__" is present.
            businessobject = businessobject.Contains("__") ? businessobject.Replace("__", "#") : businessobject + "#";
            // The login ID is taken from the session. The lookup's result is returned unchanged as
            // the body of a 200 response.
            var result = QuickActionsController.GetQuickActionsByKeywords(businessobject, null, sessionContext.LoginID(), true, true, keywords, sessionContext, actionType);
            return ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, result));
        }

        /// <summary>
        /// Triggers a feed broadcast for a business object. quickActionId is validated and written
        /// to the error log, but only businessObjectId is passed to FeedHelper.
        /// </summary>
        [HttpPost]
        [Route("api/rest/ExecuteQuickaction/SocialMessage/{businessObjectId}/{quickActionId}")]
        //"businessObjectId": On which business object should we do a social message crosspost
        public IHttpActionResult BroadcastSocialMessage(string businessObjectId, string quickActionId)
        {
            // Validated before the session context is read, so an empty id is rejected even when
            // no session property is present.
            if (string.IsNullOrEmpty(businessObjectId) || string.IsNullOrEmpty(quickActionId))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Quick action Id or business object Id specified" }).response;
            }
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                // Any exception from the feed call is logged with the tenant and quick action id
                // and returned as ISM_5000 with its message.
                FeedHelper.OnNewFeedCreatedOutside(sessionContext, businessObjectId);
                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(SubSystemID.RestApi, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), e, $"RestApi.{nameof(BroadcastSocialMessage)} failed for tenant {sessionContext.ApplicationID()} and quick action '{quickActionId}': {e.Message}.", null);
                return new CustomExceptionHandler("ISM_5000", new string[] { e.Message }).response;
            }
        }

        /// <summary>
        /// Converts the response's field values to the named form. This happens only when the main
        /// object is a new client-side object whose table matches the form's table; for any other
        /// mainId the response is left as it is.
        /// </summary>
        private void UpdateResponseAccourdingToFormName(SaveAndActionResponse response, string formName, ISessionContext sessionContext)
        {
            // Only ids starting with "(newcli" are converted. A null mainId throws here, and the
            // calling handler turns that into the form-update failure response.
            if (response.mainId.StartsWith("(newcli"))
            {
                var formMetaData = Meta.Readonly.Get<IFormMetaData>(formName, sessionContext, null);
                // The new object's type is looked up by mainId in newObjectTypes. A missing entry
                // throws and also ends in the form-update failure response.
                var onwerTableMetadata = Meta.Readonly.Get<ITableMetaData>(response.newObjectTypes[response.mainId], sessionContext, null);

                // A form that is missing, a type that is missing, or a form bound to a different
                // table all produce the same "Inconsistent FormName" exception.
                if (formMetaData == null || onwerTableMetadata == null || onwerTableMetadata.TableRef != formMetaData.TableRef)
                {
                    throw new Exception(S._S("Inconsistent FormName"));
                }

                // The conversion works on the response object that the handler later maps to a
                // dictionary.
                FieldDataConversions.TryConvertFormFieldValues(formMetaData, onwerTableMetadata, sessionContext, ref response);
            }
        }

        /// <summary>
        /// Applying querables to responses. Current support for $select and $count
        /// </summary>
        /// <param name="responseQueriable"> Response object as Queriable dictionary </param>
        /// <param name="queries"> Querys to check key pair values </param>
        private Dictionary<string, object> ApplyQueries(Dictionary<string, object> responseQueriable, List<KeyValuePair<string, string>> queries)
        {
            // Query implementation definition
            Dictionary<string, object> select(Dictionary<string, object> responseActual, string value)
            {
                // Builds a new dictionary holding only the requested keys, so unknown names are
                // dropped silently rather than reported.
                var selectedResponse = new Dictionary<string, object>();
                // Splits on commas without trimming. "$select=mainId, status" yields "mainId" and
                // " status", and the second, with its leading space, matches nothing.
                var selectQuery = value.Split(',').ToList();

                for (var intr = 0; intr < selectQuery.Count; intr++)
                {
                    // Matching uses the dictionary's default comparer, so names are
                    // case-sensitive: "MainId" does not select "mainId".
                    if (responseActual.ContainsKey(selectQuery[intr]))
                    {
                        selectedResponse[selectQuery[intr]] = responseActual[selectQuery[intr]];
                    }
                }

                return selectedResponse;
            };

            Dictionary<string, object> count(Dictionary<string, object> responseActual, string value)
            {

                // Ignores the query value and counts the keys of whatever dictionary it receives.
                // Applied directly to a mapped response, which has 21 keys, it returns {"Count":
                // 21}.
                return new Dictionary<string, object>()
                {
                    { "Count", responseActual.Count }
                };
            };





            // Supported querys
            var AllowedQueries = new List<string>()
            {
                "$select",
                "$count",
            };

            // Keys are compared case-sensitively against AllowedQueries, so "$Select" is skipped
            // rather than rejected.
            var queryValueDictonary = new Dictionary<string, string>(); // Dictionary of queryable, eg{"$select", "FirstName"}
            var queryCount = queries.Count; // No: of Queris
            var queriesList = new List<string>(); // List of queries to performed on the response

            // Loop through the queries, add key value pairs to queryValueDictonary
            for (int intr = 0; intr < queryCount; intr++)
            {
                var currentKey = queries[intr].Key;
                var currentValue = queries[intr].Value;

                var validQuery = AllowedQueries.Contains(currentKey);

                if (validQuery)
                {
                    // Add throws on a duplicate key. Repeating $select in the query string
                    // therefore raises ArgumentException, which the calling handler catches and
                    // marks as queryError.
                    queryValueDictonary.Add(currentKey, currentValue);
                    // Records query order separately, because the operations are applied in the
                    // order they appeared in the query string.
                    queriesList.Add(currentKey);
                }
            }

            // Maps each allowed query name to its operation. Each operation takes the current
            // dictionary and the query value and returns a new dictionary.
            var queryImplementations = new Dictionary<string, Func<Dictionary<string, object>, string, Dictionary<string, object>>>();

            // If you wish to support further querys add appropriate implementations of querys following to the defition below
            queryImplementations["$select"] = select;
            // Every name in AllowedQueries needs an entry here, or the lookup in the loop below
            // throws KeyNotFoundException.
            queryImplementations["$count"] = count;


            // Each step feeds its output to the next. "$select=mainId,status&$count=true" gives
            // {"Count": 2}. "$count=true&$select=mainId" first gives {"Count": 21}, and selecting
            // mainId from that leaves an empty dictionary.
            for (int intr = 0; intr < queriesList.Count; intr++)
            {
                var query = queriesList[intr];
                responseQueriable = queryImplementations[query].Invoke(responseQueriable, queryValueDictonary[query]);
            }

            // With no supported query present, the input dictionary is returned unchanged.
            return responseQueriable;


        }

        /// <summary>
        /// Flattens the save-and-action response into a fixed set of 21 keys. These keys are the
        /// names clients can use in $select, and the set that $count counts.
        /// </summary>
        private Dictionary<string, object> MapSaveAndActionResponseToDictionary(SaveAndActionResponse response)
        {

            // The explicit cast on PostActions requires that property to hold a List<object[]> or
            // null. Any other type throws. The handlers call this method outside their query try
            // block, so that exception reaches their outer catch.
            return new Dictionary<string, object>
            {
                {"promptParams", response.promptParams },
                { "DeletedObjects", response.DeletedObjects},
                { "IsPromptRequired", response.IsPromptRequired},
                { "PostActions", (List<object[]>)response.PostActions},
                {"actionCreatedObjects", response.actionCreatedObjects },
                {"actionProcessedGridRecords", response.actionProcessedGridRecords },
                {"actionReferredObjects", response.actionReferredObjects},
                {"additionalPromptParams", response.additionalPromptParams },
                {"errors", response.errors },
                {"insertedId", response.insertedId },
                {"linkObjects", response.linkObjects },
                {"mainId", response.mainId },
                {"newObjectIds", response.newObjectIds },
                {"newObjectPureValues", response.newObjectPureValues },
                {"newObjectRelationships", response.newObjectRelationships },
                {"newObjectTypes", response.newObjectTypes },
                {"newObjectValues", response.newObjectValues },
                {"objectValues", response.objectValues },
                {"recentlyItemsAdded", response.recentlyItemsAdded },
                {"saved", response.saved },
                {"status", response.status }
            };
        }

        private SaveAndActionResponse ExecuteQuickAction(ISessionContext sessionContext, bool shouldSave, SerializableDictionary<string, SaveDataItem> data, ActionParams actionParams, ExecuteAction executeAction, AttachmentsConfiguration attachmentsConfiguration, List<PromptData> promptParams, Dictionary<string, ChangeLogState> changeLogStates)
        {
            SaveAndActionResponse response = new SaveAndActionResponse();
            response = SaveBatch.SaveDataExecuteAction(sessionContext, shouldSave, null, actionParams, executeAction, attachmentsConfiguration, promptParams, changeLogStates);
            try
            {
                response.recentlyItemsAdded = MyShelfController.AddRecentObjectsToShelf(sessionContext, response);
            }
            catch (Exception)
            {

            }
            return response;
        }

        /// <summary>
        /// Acts as a whitelist of data sources this controller serves. The match is exact and
        /// case-sensitive.
        /// </summary>
        private bool validateControl(string control)
        {
            List<string> whiteListControl = new List<string>
            {
                "QuickActionOperator"
            };
            // Returns true only for exactly "QuickActionOperator". A null or differently cased
            // value returns false, and the handlers answer it with ISM_4004.
            return whiteListControl.Contains(control);
        }
    }
}
