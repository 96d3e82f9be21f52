/*
 * Exposes Web API endpoints that return configuration and bot content to clients: telemetry
 * settings and per-platform FCM client configuration from central config, field metadata for a
 * business object, a bot question library read from a per-object table, and a merged list of FAQ
 * and knowledge-base matches filled in with form data. Each endpoint reads the session context
 * from the request properties before its try block. On any exception, each endpoint logs with its
 * own APP-ODA code and answers with an ISM_5000 CustomExceptionHandler response.
 * GetBotQuestionLibrary depends on GetFieldMetabyFieldNames and GetValidationListName to turn
 * stored display names into field name, type and validation-list link.
 */
using CentralConfig.Contract;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.Shared;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.RateLimit;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [ValidationFilter]
    public partial class ConfigController : ApiController
    {
        /// <summary>
        /// Static, so one logger instance is shared by every request handled by this controller.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        [HttpGet]
        [Route("api/rest/Config/getTelemetry")]
        public IHttpActionResult GetTelemetryConfig()
        {
            // A new helper is created on each call, so no config state is kept between requests.
            ICenternalConfig _centernalConfig = new CentralConfigHelper();
            // The session context is taken from the request properties; in this method it is used
            // only to supply the application ID when logging a failure.
            ISessionContext context = Request.Properties[ContextConst.SessionContext] as ISessionContext;
            try
            {
                var configresult = _centernalConfig.GetTelemetryConfig();
                // This default is returned when central config has no telemetry record, so the
                // caller gets HTTP 200 with the body false rather than an error status.
                IHttpActionResult result = ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, false));
                if (configresult != null)
                {
                    var resp = configresult.EnableApplicationInsights;
                    // The whole telemetry config object is serialized into the response, not only
                    // the Application Insights flag.
                    var response = Request.CreateResponse(HttpStatusCode.OK, configresult);
                    result = ResponseMessage(response);
                    return result;
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05501", SubSystemID.WEB, new LoggingContext(context.ApplicationID()), ex,
                    "ConfigController - Exception Occurred at GetTelemetryConfig Endpoint", null);
                return new CustomExceptionHandler("ISM_5000", "Exception Occurred at GetTelemetryConfig Endpoint: ",
                    ex.Message).response;
            }
        }

        [HttpGet]
        [Route("api/rest/Config/GetFcmClientConfig")]
        public IHttpActionResult GetFcmClientConfig(string platform)
        {
            ICenternalConfig _centernalConfig = new CentralConfigHelper();
            ISessionContext context = Request.Properties[ContextConst.SessionContext] as ISessionContext;
            // This 404 result is returned when a known platform has a null or empty config string;
            // the case breaks out of the switch and falls through to the final return.
            var result = ResponseMessage(Request.CreateResponse(HttpStatusCode.NotFound,
                "Unable to fetch FCM Configuration"));
            try
            {
                // Matching ignores case through ToLower, so "iOS" and "IOS" both select the ios
                // branch; a null platform becomes null and lands in the default case.
                switch (platform?.ToLower())
                {
                    case "ios":
                        // The iOS config string is passed back unchanged as the body, labelled
                        // application/xml, without being parsed.
                        var iosconfig = _centernalConfig.GetFCMClientConfig("ios");
                        if (!string.IsNullOrEmpty(iosconfig))
                        {
                            var response = new HttpResponseMessage()
                            {
                                Content = new StringContent(iosconfig, Encoding.UTF8, "application/xml"),
                                StatusCode = HttpStatusCode.OK
                            };
                            result = ResponseMessage(response);
                            return result;
                        }

                        break;
                    case "android":
                        var androidconfig = _centernalConfig.GetFCMClientConfig("android");
                        if (!string.IsNullOrEmpty(androidconfig))
                        {
                            // The Android string is parsed into a JObject so it is serialized as a
                            // JSON object rather than a quoted string; text that is not valid JSON
                            // makes Parse throw, and the catch turns that into ISM_5000.
                            var json = JObject.Parse(androidconfig);
                            var response = Request.CreateResponse(HttpStatusCode.OK, json);
                            result = ResponseMessage(response);
                            return result;
                        }

                        break;
                    // Any other platform value, including null, gets an ISM_4000 response without
                    // central config being queried.
                    default:
                        var response1 =
                            new CustomExceptionHandler("ISM_4000", "Invalid platform name specified").response;
                        return response1;
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05502", SubSystemID.WEB, new LoggingContext(context.ApplicationID()), ex,
                    "ConfigController - Exception Occurred at GetFCMClientConfig Endpoint", null);
                return new CustomExceptionHandler("ISM_5000", "Exception Occurred at GetFCMClientConfig Endpoint: ",
                    ex.Message).response;
            }
        }


        [HttpGet]
        [Route("api/rest/Config/GetFieldConfig/{objectname}")]
        public IHttpActionResult GetFieldConfig(string objectname)
        {

            ISessionContext context = Request.Properties[ContextConst.SessionContext] as ISessionContext;
            try
            {
                IHttpActionResult actionResult =
              ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, false));

                List<FieldConfigModel> fields = new List<FieldConfigModel>();

                // Table metadata is looked up by the object name plus "#", so "Incident" becomes
                // "Incident#"; the loop walks the values of the Fields dictionary, and the output
                // follows that dictionary's enumeration order.
                foreach (MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData field in Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectname + "#", context, null).Fields.Select(a => a.Value))
                {
                    // DataType is turned into text with Convert.ToString, so clients receive its
                    // string form rather than a numeric or typed value.
                    fields.Add(new FieldConfigModel { DataType = Convert.ToString(field.DataType), DisplayName = field.DisplayName, FieldName = field.FieldName });
                }

                // The body has the shape { Count, Fields }, where Count always equals the number
                // of entries in Fields.
                HttpResponseMessage response =
                new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new JsonContent(new { Count = fields.Count(), Fields = fields })
                };

                actionResult = ResponseMessage(response);

                return actionResult;

            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05502", SubSystemID.WEB, new LoggingContext(context.ApplicationID()), ex,
                   "ConfigController - Exception Occurred While Fetching Business Object field metadata", null);
                return new CustomExceptionHandler("ISM_5000", " Exception Occurred While Fetching Business Object field metadata :  ",
                 ex.Message).response;
            }
        }

        [HttpGet]
        [Route("api/rest/Config/GetBotQuestionLibrary/{objectname}")]
        public IHttpActionResult GetBotQuestionLibrary(string objectname)
        {
            // Reads the session context before the try block; it is also what the Connection and
            // ObjectQuery below are built from.
            ISessionContext context = Request.Properties[ContextConst.SessionContext] as ISessionContext;
            try
            {
                IHttpActionResult actionResult =
              ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, false));
                // The connection is disposed when this block ends, so the query is enumerated and
                // the response is built inside the block.
                using (Connection connection = new Connection(context))
                {
                    ObjectQuery objectQuery = new ObjectQuery(context);
                    List<BotQuestionLibrary> lstBotQuestions = new List<BotQuestionLibrary>();
                    objectQuery.Connection = connection;
                    // The table name is built from fixed text around the object name, so
                    // "Incident" gives "dallelix_MicrosoftTeamsIncidentQuestionLibrary#".
                    ObjectTable table = objectQuery.AddTable(String.Concat("dallelix_MicrosoftTeams", objectname, "QuestionLibrary#"));
                    // Besides the table key, only the three columns that are read below are
                    // requested.
                    objectQuery.AddFields(table.TableKey, "FieldName", "CustomQuestion", "CreatedDateTime");
                    // Collects the values allowed by the FieldName column's validation list; the
                    // result is null when that list has no query.
                    var validFieldNames = objectQuery.Tables.FirstOrDefault().Fields["FieldName"].ValidationListMeta.Query?.Select(a => a.FieldValue).ToList();
                    // The returned dictionary is keyed by field display name, so each stored
                    // FieldName value is looked up as a display name.
                    var fieldmetadata = GetFieldMetabyFieldNames(validFieldNames, objectname, context);
                    foreach (var record in objectQuery)
                    {
                        // A stored FieldName that matches no display name makes the dictionary
                        // indexers below throw, and the whole request then fails with ISM_5000.
                        var fieldnamevalue = (record[table, "FieldName"] as DataValue).FetchString();
                        // Entry 0 of the metadata array is the field name and entry 1 the type;
                        // entries 2 and 3 exist only for Validated fields, which is why they are
                        // read only when the type is "Validated".
                        lstBotQuestions.Add(new BotQuestionLibrary
                        {
                            FieldName = fieldmetadata[fieldnamevalue][0],
                            CustomQuestion = (record[table, "CustomQuestion"] as DataValue).FetchString(),
                            CreatedDateTime = (record[table, "CreatedDateTime"] as DataValue).FetchDateTime(),
                            FieldType = fieldmetadata[fieldnamevalue][1],
                            LinkObjectName = fieldmetadata[fieldnamevalue][1] == "Validated" ? fieldmetadata[fieldnamevalue][2] : string.Empty,
                            LinkFieldName = fieldmetadata[fieldnamevalue][1] == "Validated" ? fieldmetadata[fieldnamevalue][3] : string.Empty
                        });
                    }
                    // The list is returned with HTTP 200 even when the table has no rows, giving
                    // an empty array.
                    HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK, lstBotQuestions);
                    actionResult = ResponseMessage(response);
                }
                return actionResult;
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05503", SubSystemID.WEB, new LoggingContext(context.ApplicationID()), ex,
                "ConfigController - Exception Occurred at GetBotQuestionLibrary Endpoint", null);
                return new CustomExceptionHandler("ISM_5000", "Exception Occurred at GetBotQuestionLibrary Endpoint: ",
                    ex.Message).response;
            }
        }

        /// <summary>
        /// Builds a map from display name to a string array: [FieldName, FieldType] for ordinary
        /// fields, and [FieldName, FieldType, linked table ref, stored field ref] for Validated
        /// fields. Because Add is used, two fields with the same display name throw
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, string[]> GetFieldMetabyFieldNames(List<string> fieldNames, string objectName, ISessionContext sessionContext)
        {
            Dictionary<string, string[]> recFieldName = new Dictionary<string, string[]>();
            foreach (MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData field in Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectName + "#", sessionContext, null).Fields.Select(a => a.Value))
            {
                // The field type is compared through its string name, so only the exact text
                // "Validated" triggers the validation-list lookup.
                if (field.FieldType.ToString() == "Validated")
                {
                    var link = GetValidationListName(sessionContext, objectName + "#", field.FieldName);
                    recFieldName.Add(field.DisplayName, new string[] { field.FieldName, Convert.ToString(field.FieldType), link[0], link[1] });
                }
                else
                    recFieldName.Add(field.DisplayName, new string[] { field.FieldName, Convert.ToString(field.FieldType) });
            }
            return recFieldName;
        }

        /// <summary>
        /// Returns a two-element array holding the validation list's table ref and the field ref
        /// whose value it stores, or null when the table metadata is missing or the field is not in
        /// ValidatedFields.
        /// </summary>
        private string[] GetValidationListName(ISessionContext sessionContext, string tableRef, string fieldRef)
        {
            var tableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, sessionContext, null);
            if (tableMeta != null && tableMeta.ValidatedFields.ContainsKey(fieldRef))
            {
                var validationList = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(tableMeta.ValidatedFields[fieldRef].ValidatorRef, sessionContext, null);
                // The definition is cast to the brief interface to read TableRef, while StoreValue
                // is read directly from the full definition.
                return new string[] { ((MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinitionBrief)validationList).TableRef, validationList.StoreValue.FieldRef };
            }
            return null;
        }

        /// <summary>
        /// Builds connection parameters from the tenant record returned by the config service,
        /// copying connection string, provider, time-zone flag and tenant ID.
        /// </summary>
        private ConnectionParams GetConnectionParamsbyTenantID(string tenantID)
        {
            try
            {
                var dbInfo = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantRecord(tenantID);
                return new ConnectionParams()
                {
                    ConnectionString = dbInfo.DBConnectionString,
                    Provider = dbInfo.ProviderName,
                    UseServerTimeZone = dbInfo.UseServerTimeZone,
                    TenantId = dbInfo.TenantId
                };
            }
            catch (Exception ex)
            {
                // Any failure, including a missing tenant record, is logged under the
                // AUTHENTICATION subsystem and the method then returns null, so callers must check
                // for null.
                _logger.LogError("Failed to get connection paramaters.",
                       SubSystemID.AUTHENTICATION, LoggingContext.FromParameters(), ex);
            }
            return null;
        }

        [HttpPost]
        [Route("api/rest/Config/GetBotKnowledgeBaseAndFAQ")]
        public IHttpActionResult GetBotKnowledgeBaseAndFAQ(BotKBAndFAQRequest botKBAndFAQRequest)
        {
            // This endpoint casts to the extended session context, which the object-matching and
            // form calls below receive.
            ISessionContextEx context = Request.Properties[ContextConst.SessionContext] as ISessionContextEx;
            try
            {
                IHttpActionResult actionResult =
                   ResponseMessage(Request.CreateResponse(HttpStatusCode.OK, false));
                using (Connection connection = new Connection(context))
                {
                    List<BotKBAndFAQResponse> lstBotResponse = new List<BotKBAndFAQResponse>();
                    string recordId = botKBAndFAQRequest.ObjectRecId;
                    string objectType = botKBAndFAQRequest.ObjectType;
                    // Only the preview, table and title settings from the request are used to
                    // describe the FAQ source for the search.
                    var sourceobj = new SourceConfig
                    {
                        PreviewField = botKBAndFAQRequest.PreviewField,
                        TableRef = botKBAndFAQRequest.TableRef,
                        TitleField = botKBAndFAQRequest.TitleField
                    };
                    string searchtext = botKBAndFAQRequest.SearchText;
                    int pageSize = botKBAndFAQRequest.PageSize;
                    int pageNum = botKBAndFAQRequest.PageNumber;
                    // The first search finds FAQ matches for the search text, paged by the
                    // request's page size and number, and scoped by the record ID and object type.
                    var objectResults = ObjectMatchingController.SearchObjectMatchings(
                        sourceobj,
                        null, searchtext, pageSize, pageNum, recordId, objectType, null, context);
                    if (objectResults != null && objectResults.items.Any())
                    {
                        // At most NoOfFAQ items are kept. A JSON serialize/deserialize round trip
                        // maps them onto BotKBAndFAQResponse by property name, so fields with no
                        // matching name are dropped.
                        lstBotResponse = JsonConvert.DeserializeObject<List<BotKBAndFAQResponse>>(JsonConvert.SerializeObject(objectResults.items.Take(botKBAndFAQRequest.NoOfFAQ)));
                        // Every FAQ item gets the fixed form name "FAQ.WebSelfService", which the
                        // form lookup below uses.
                        lstBotResponse.ForEach(x => { x.ArticleType = "FAQ"; x.FormName = "FAQ.WebSelfService"; });
                    }

                    // The second search runs grouped object matching with the matching
                    // configuration built from the request's ObjectMatching and the open
                    // connection.
                    var matchingResults = ObjectMatchingController.SearchGroupObjectMatchings(
                    GetObjectMatching(botKBAndFAQRequest.ObjectMatching, connection),
                    searchtext, pageSize, pageNum, recordId, objectType, null, context);
                    if (matchingResults != null && matchingResults.items.Any())
                    {
                        // At most NoOfKnowledgeBase items are kept, and they are appended after
                        // the FAQs, so FAQs always come first in the response.
                        var lstKB = JsonConvert.DeserializeObject<List<BotKBAndFAQResponse>>(JsonConvert.SerializeObject(matchingResults.items.Take(botKBAndFAQRequest.NoOfKnowledgeBase)));
                        // The form name is derived from the item's table ref, so "Abc#Def" becomes
                        // "Abc.Def.ArticleView"; a null TableRef yields just ".ArticleView".
                        lstKB.ForEach(x => { x.ArticleType = "KB"; x.FormName = x.TableRef?.Replace("#", ".") + ".ArticleView"; });
                        lstBotResponse.AddRange(lstKB);
                    }

                    foreach (var response in lstBotResponse)
                    {
                        // One form lookup is made for each result, using its form name and record
                        // Id; items whose form returns no data keep only the fields mapped from
                        // the search.
                        FormServiceResult result = FormService.GetFormDefinitionAndData(response.FormName, response.Id, null, context);
                        if (result != null && result.Data != null && result.Data.Objects.Any())
                        {
                            // Only the values of the first object in the form data are read.
                            var values = result.Data.Objects.FirstOrDefault().Value?.Values;
                            if (response.ArticleType == "FAQ")
                            {
                                // FAQ question and answer default to empty strings when the form
                                // has no matching key.
                                response.Question = values?.Any(x => x.Key == "Question") == true ? values.FirstOrDefault(x => x.Key == "Question").Value?.ToString() : string.Empty;
                                response.Answer = values?.Any(x => x.Key == "Answer") == true ? values.FirstOrDefault(x => x.Key == "Answer").Value?.ToString() : string.Empty;
                            }
                            else
                            {
                                if (values != null)
                                {
                                    // Knowledge items whose BRADALIN_KnowledgeType is "QandA" are
                                    // shown as question and answer, taken from Title and Details;
                                    // continue then skips the Details/Resolution mapping for them.
                                    if (values.Any(x => x.Key == "BRADALIN_KnowledgeType"))
                                    {
                                        if (values.FirstOrDefault(x => x.Key == "BRADALIN_KnowledgeType").Value.ToString() == "QandA")
                                        {
                                            response.Question = values.Any(x => x.Key == "Title") ? values.FirstOrDefault(x => x.Key == "Title").Value?.ToString() : string.Empty;
                                            response.Answer = values.Any(x => x.Key == "Details") ? values.FirstOrDefault(x => x.Key == "Details").Value?.ToString() : string.Empty;
                                            continue;
                                        }
                                    }
                                }
                                // All other knowledge items, including those without values, get
                                // Details and Resolution, each empty when its key is absent.
                                response.Details = values?.Any(x => x.Key == "Details") == true ? values.FirstOrDefault(x => x.Key == "Details").Value?.ToString() : string.Empty;
                                response.Resolution = values?.Any(x => x.Key == "Resolution") == true ? values.FirstOrDefault(x => x.Key == "Resolution").Value?.ToString() : string.Empty;
                            }
                        }
                    }
                    // The combined list is returned with HTTP 200 even when neither search found
                    // anything, giving an empty array.
                    HttpResponseMessage response2 = Request.CreateResponse(HttpStatusCode.OK, lstBotResponse);
                    actionResult = ResponseMessage(response2);
                }
                return actionResult;
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05503", SubSystemID.WEB, new LoggingContext(context.ApplicationID()), ex,
                "ConfigController - Exception Occurred at GetBotKnowledgeBaseAndFAQ Endpoint", null);
                return new CustomExceptionHandler("ISM_5000", "Exception Occurred at GetBotKnowledgeBaseAndFAQ Endpoint: ",
                    ex.Message).response;
            }
        }
    }


}
