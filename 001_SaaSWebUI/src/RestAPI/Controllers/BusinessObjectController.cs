/*
 * Serves business object records over OData: reading one record or a filtered page, creating,
 * replacing, patching and deleting records, following and maintaining relationship links,
 * upserting, and running quick actions and saved searches. Each action reads the object name and
 * the session context from the request property bag and validates them. It replaces "__" in the
 * name with "#", counts the call per tenant, and hands the work to a helper resolved from the
 * shared container. Records that come back are mapped into EDM entity objects for the OData
 * formatter, and a telemetry event is pushed. Failures are answered through CustomExceptionHandler
 * codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

using Autofac;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;

using DataLayer;
using CentralConfig.Contract;
using static DataLayer.Meta;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using JsonReadWrite;
using Logging.Counters;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.RestAPI.Abstract;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Odata.Infrastructure;
using SaaS.WebUI.Services;

using ServiceManager.AppServer.Contract;
using ServiceManager.EDM;
using ServiceManager.EDM.Interfaces;
using ServiceManager.Logging;
using SaaS.WebUI.RestAPI.RateLimit;
using ServiceManager.Shared;
using System.Web.Script.Serialization;
using System.Web;
using System.Security.Principal;
using Logging;
using ServiceManager.Reporting.Data.Contract;
using JalleVan.WebUI.RestAPI.RateLimit;
using ODataConstants = SaaS.WebUI.RestAPI.Odata.Infrastructure.ODataConstants;

namespace SaaS.WebUI.RestAPI.Controllers
{
    /// <summary>
    /// Web API creates a new controller instance for each request, so the helper fields below are
    /// resolved again for every call. The static container is shared by all instances. Every action
    /// reads its inputs from Request.Properties and from route parameters, so no state carries over
    /// between requests.
    /// </summary>
    [ValidationFilter]
    public class BusinessObjectController : ODataController
    {
        /// <summary>
        /// These initializers use the static container field declared further down. C# initializes
        /// static fields when the type is initialized, before any instance field initializer runs,
        /// so the order of declaration does not matter here. retrieveBoHelper serves single-record
        /// reads, pages, counts and $expand dependents for Get, the saved-search actions and
        /// GetSelectedNavigation.
        /// </summary>
        public IRetrieveBusinessObjectInstance retrieveBoHelper = container.Resolve<IRetrieveBusinessObjectInstance>();
        /// <summary>
        /// Turns WebServiceBusinessObject records, optionally with dependent objects, into EDM
        /// entity objects that the OData formatter can write. The read, create, update and upsert
        /// actions route their records through it before building a response.
        /// </summary>
        public IEdmObjectMapper edmObjectMapper = container.Resolve<IEdmObjectMapper>();
        /// <summary>
        /// Carries Put and Patch updates, the "link" and "unlink" commands of the
        /// selected-navigation actions, and the lookup of attachment bytes for Put.
        /// </summary>
        public IUpdateBusinessObjectInstance updateBusinessObjectInstance = container.Resolve<IUpdateBusinessObjectInstance>();
        /// <summary>
        /// Creates records, with or without prompt data, for Post and for the two actions that
        /// create linked child records.
        /// </summary>
        public ISaveBusinessObjectInstance saveBOInstance = container.Resolve<ISaveBusinessObjectInstance>();
        /// <summary>
        /// Deletes a record by object name and key. Delete uses it for one record and
        /// DeleteNavigationRef uses it for each matching child.
        /// </summary>
        public IArchiveBusinessObjectInstance archiveBusinessObjectInstance = container.Resolve<IArchiveBusinessObjectInstance>();
        /// <summary>
        /// Only ExecuteQuickAction calls this executor.
        /// </summary>
        public IQuickActionExecutor quickActionExecutor = container.Resolve<IQuickActionExecutor>();
        /// <summary>
        /// Finds child records by foreign-key match, primary-key match or a fusion link query, for
        /// GetNavigation and DeleteNavigationRef.
        /// </summary>
        public IODataTransaction odataTransactionHelper = container.Resolve<IODataTransaction>();
        /// <summary>
        /// Receives one event per outcome with the session context, object name, HTTP method,
        /// status code, an optional child object name and a flag. Most actions push an event just
        /// before returning.
        /// </summary>
        public IApiTelemetry apiTelemetry = container.Resolve<IApiTelemetry>();
        /// <summary>
        /// Built directly rather than resolved from the container. Post and Put call its instance
        /// method FeatureState, and the navigation actions use its static relationship helpers.
        /// </summary>
        public UpdateBusinessObjectHelper updateBusinessObjectHelper = new UpdateBusinessObjectHelper();
        /// <summary>
        /// Only DraftUnifiedBusinessObject calls this helper.
        /// </summary>
        public IDraftUnifiedBusinessObjectHelper draftMultipleBusinessObjectHelper = container.Resolve<IDraftUnifiedBusinessObjectHelper>();
        /// <summary>
        /// One logger per controller instance. Each catch block logs through it with an APP-ODA
        /// code and the tenant's application ID.
        /// </summary>
        private LogAccess _logger = new LogAccess();

        /// <summary>
        /// GetContainer is evaluated once, when the type is initialized. All controller instances
        /// resolve their helpers from this same container.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();

        /// <summary>
        /// HTTP GET method to retrive business object meta data instance filtered by key.
        /// </summary>
        /// <param name="key">Key value.</param>
        /// <returns>Business Object Meta Data </returns>
        public IHttpActionResult Get(string key)
        {
            // The object name comes from the "ODataDataSource" request property rather than from a
            // parameter. It is checked for null or empty before the "__" replacement, so a missing
            // name returns ISM_4000 instead of throwing.
            var boName = (string)Request.Properties["ODataDataSource"];
            ISessionContext _context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Business object cannot be empty").response;

                // Surrounding single quotes of an OData string key are trimmed only for this
                // emptiness check. For key "'abc'" the check sees "abc", while the helper below
                // receives "'ABC'" with the quotes kept. A key of "''" is rejected here.
                if (string.IsNullOrWhiteSpace(key.Trim('\'')))
                    return new CustomExceptionHandler("ISM_4000", "Key value cannot be empty").response;

                // Without a session context there is no tenant to count or query against, so
                // ISM_4001 is returned before any tenant-specific call.
                if (_context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                // Turns a name such as "Change__Task" into "Change#Task". A name without "__" is
                // left unchanged.
                boName = boName.Replace("__", "#");

                // The tenant counter is incremented once the request has passed validation and
                // before the lookup, so requests that end in "Invalid key" are counted too.
                RollupTenantCounter.AddCount(_context.ApplicationID(), TenantCounterObject.OdataApiRequest, boName, 1);
                // The path's EdmType serves two purposes: it is the type the query options are
                // parsed against, and its full name is looked up in the model to get the entity
                // type used for mapping.
                var path = Request.ODataProperties().Path;
                var entityType = path.EdmType;
                var edmModel = Request.GetModel();

                // Building the query options from the model, type and path lets $select and
                // $expand in the request URI be parsed against this entity type.
                var oDataQueryOptions = new ODataQueryOptions(new ODataQueryContext(edmModel, entityType, path), Request);

                // The formatter reads SelectExpandClause from the request properties, so storing
                // it here limits the written entity to the selected properties and expanded
                // navigations.
                if (oDataQueryOptions.SelectExpand != null)
                    this.Request.ODataProperties().SelectExpandClause = oDataQueryOptions.SelectExpand.SelectExpandClause;

                if (edmModel != null)
                {
                    var model = (EdmEntityType)edmModel.FindType(entityType.FullTypeName());
                    // The key is upper-cased before both calls. The null-conditional chain passes
                    // null to GetExpandedValues when there is no $select or $expand, instead of
                    // throwing.
                    var boObjectInstance = retrieveBoHelper.GetBusinessObjectInstance(_context, boName, key.ToUpper(), oDataQueryOptions);
                    List<GetDependentObjectsModel> depObjectModel = retrieveBoHelper.GetExpandedValues(oDataQueryOptions?.SelectExpand?.SelectExpandClause?.SelectedItems, _context, boName, key.ToUpper());
                    if (boObjectInstance != null)
                    {
                        // The dependent objects are mapped together with the record, so expanded
                        // navigations appear inside the returned entity.
                        var edmObject = edmObjectMapper.MapBusinessObjectToEdmEntityObject(model, boObjectInstance, depObjectModel);
                        apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                        var retVal = this.Request.CreateResponse(HttpStatusCode.OK, edmObject);
                        
                        return this.ResponseMessage(retVal);
                    }
                }
                // Reached when the request has no model or the helper found no record. Both cases
                // produce BadRequest telemetry and "Invalid key" rather than a not-found status.
                apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, false);
                return new CustomExceptionHandler("ISM_4000", "Invalid key").response;
            }
            catch (Exception ex)
            {
                // Any exception during lookup or mapping is recorded as InternalServerError,
                // logged with the tenant's application ID, and answered with ISM_5000.
                apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05401", SubSystemID.ODATA_API, new LoggingContext(_context.ApplicationID()), ex, "BusinessObjectController - Exception Occurred in Get Metadata by Key API");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// HTTP GET method to retrive business object meta data instance.
        /// </summary>
        /// <returns>Business Object Meta Data list</returns>
        public IHttpActionResult Get()
        {
            // This action serves the collection route. It reads the same request properties as
            // Get(key), but the path type it works with is a collection.
            var boName = (string)Request.Properties["ODataDataSource"];
            ISessionContext _context = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;


                if (_context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                boName = boName.Replace("__", "#");

                RollupTenantCounter.AddCount(_context.ApplicationID(), TenantCounterObject.OdataApiRequest, boName, 1);

                var path = Request.ODataProperties().Path;
                // On the collection route the path type is a collection, and its element type is
                // the entity type used for parsing and mapping. A path that is not a collection
                // makes this cast throw, which ends in ISM_5000.
                var entityType = (IEdmCollectionType)path.EdmType;
                var itemType = (IEdmEntityType)entityType.ElementType.Definition;
                var edmModel = Request.GetModel();

                var oDataQueryOptions = new ODataQueryOptions(new ODataQueryContext(edmModel, itemType, path), Request);
                // Collects the non-nullable structural properties declared on the entity type
                // itself, excluding inherited ones and navigations. For example, with a
                // non-nullable RecId and a nullable Name, only RecId is collected. The list is
                // passed to the list helper.
                var requiredFields = itemType.DeclaredProperties
                                    .Where(s => !s.Type.IsNullable && s.PropertyKind == EdmPropertyKind.Structural)
                                    .ToList();
                // Query pairs are copied into a case-insensitive dictionary, so "$search" and
                // "$SEARCH" are found alike. A repeated name keeps its last value, and queryString
                // stays null when no search is given.
                Dictionary<string, string> reqestParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in Request.GetQueryNameValuePairs()) reqestParams[pair.Key] = pair.Value;
                string queryString;
                reqestParams.TryGetValue("$search", out queryString);

                try
                {
                    var filter = oDataQueryOptions.Filter;
                    if (filter != null)
                    {
                        // Reading FilterClause makes the options parse $filter now, before any
                        // data access. A malformed filter or an unknown property raises
                        // ODataException, which is answered below with "No such entry exists".
                        var query = filter.FilterClause;
                    }

                    if (oDataQueryOptions.SelectExpand != null)
                        this.Request.ODataProperties().SelectExpandClause = oDataQueryOptions.SelectExpand.SelectExpandClause;

                    // The $top value is checked against ODataConstants.MAX_DATA_CAP. With a cap of
                    // N, "$top=N" passes and "$top=N+1" is rejected with a message that names the
                    // cap.
                    if (oDataQueryOptions.Top != null && oDataQueryOptions.Top.Value > ODataConstants.MAX_DATA_CAP)
                        return new CustomExceptionHandler("ISM_4000", String.Format("You cannot query more than {0} records", ODataConstants.MAX_DATA_CAP)).response;
                }
                catch (ODataException)
                {
                    // Parse errors from $filter, $select/$expand or $top all end here with the
                    // same ISM_4000 message.
                    return new CustomExceptionHandler("ISM_4000", "No such entry exists").response;
                }

                long totalCount;
                // Each row returned is a list whose first element is the record itself. totalCount
                // is filled by the helper and is later used as the OData count.
                List<List<WebServiceBusinessObject>> boObjectInstanceList = retrieveBoHelper.GetBusinessObjectList(_context, boName, oDataQueryOptions, out totalCount, queryString, requiredFields);
               
                if (boObjectInstanceList != null && boObjectInstanceList.Any())
                {
                    // each record with the records of the relationships that $expand names, as by key
                    var selectedItems = oDataQueryOptions.SelectExpand?.SelectExpandClause?.SelectedItems;
                    // Rows that are empty or start with null are skipped. For each remaining row,
                    // GetExpandedValues is called with the record's RecID, so $expand costs one
                    // dependent lookup per returned record.
                    IList<IEdmEntityObject> edmObject = boObjectInstanceList.Where(row => row.FirstOrDefault() != null)
                        .Select(row => edmObjectMapper.MapBusinessObjectToEdmEntityObject(itemType, row[0], retrieveBoHelper.GetExpandedValues(selectedItems, _context, boName, row[0].RecID))).ToList();
                    // The mapped entities are wrapped with the route's collection type, so the
                    // formatter writes them as a feed.
                    var edmBoInstance = new EdmEntityObjectCollection(new EdmCollectionTypeReference(entityType), edmObject);
                    apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                    var retVal = Request.CreateResponse(HttpStatusCode.OK, edmBoInstance);
                    // When $apply is present, the EDM feed built above is not sent. Each row's
                    // first record is flattened into a JSON string of its field names and
                    // stringified values, and a later duplicate field name overwrites an earlier
                    // one. For fields Name="A" and Count=3 the string is {"Name":"A","Count":"3"}.
                    if (oDataQueryOptions.Apply != null)
                    {
                        List<String> addedFields = new List<String>();
                        for (int i = 0; i < boObjectInstanceList.Count; i++)
                        {
                            Dictionary<string, object> boFileds = new Dictionary<string, object>();
                            string jsonString = String.Empty;
                            WebServiceBusinessObject objWSBO = boObjectInstanceList[i][0];
                            for (int j = 0; j < objWSBO.FieldValues.Count; j++)
                            {
                                string name = objWSBO.FieldValues[j].Name.ToString();
                                // Every value is turned into text with ToString. A field whose
                                // Value is null makes this throw, and the outer catch turns that
                                // into ISM_5000.
                                string value = objWSBO.FieldValues[j].Value.ToString();
                                boFileds[name] = value;
                            }

                            jsonString = JsonConvert.SerializeObject(boFileds);
                            addedFields.Add(jsonString);
                        }
                        // Ok serializes a list of strings, so the body is an array of JSON-encoded
                        // strings rather than an array of nested objects.
                        return Ok(addedFields);
                    }
                    else
                    {
                        var response = ResponseMessage(retVal);
                        // TotalCount is set after the response object is created. The body content
                        // is only written later, so the formatter still reads the count when it
                        // serializes the feed.
                        Request.ODataProperties().TotalCount = totalCount;
                        return response;
                    }
                }
                else
                {
                    // An empty or null result is recorded as NoContent in telemetry, but the
                    // client receives ISM_2003 "No entries exists".
                    apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Get.ToString(), HttpStatusCode.NoContent, null, false);
                    return new CustomExceptionHandler("ISM_2003", "No entries exists").response;
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05402", SubSystemID.ODATA_API, new LoggingContext(_context.ApplicationID()), ex, "BusinessObjectController - Exception Occurred in Get Metadata API");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// HTTP POST method to create a business object meta data instance.
        /// </summary>
        /// <returns>Create a Business Object Meta Data.</returns>
        public async Task<IHttpActionResult> Post()
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            // The body is read before any validation. An empty or whitespace body is answered with
            // ISM_4000 without a message.
            var queryContent = await Request.Content.ReadAsStringAsync();
            ISessionContext _context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            List<PromptData> promptParams = null;
            try
            {
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;

                if (_context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                boName = boName.Replace("__", "#");
                // The tenant's feature state decides how the "PureValues" entry is handled further
                // down. Its entries override fields only while the state is Off.
                var promptParmAttributeUpdated = updateBusinessObjectHelper.FeatureState(_context.ApplicationID());

                ObjectCommandData objectCommandData = new ObjectCommandData()
                {
                    Fields = new List<ObjectCommandDataFieldValue>()
                };

                // JavaScriptSerializer gives JSON objects as Dictionary<string, object> and arrays
                // as ArrayList, and the loops below depend on those types. MaxJsonLength is raised
                // to Int32.MaxValue so that large bodies are not rejected by the serializer.
                var parsedRequest = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }
                                                                            .Deserialize<Dictionary<string, object>>(queryContent);

                try
                {
                    // PromptParams must be an array of objects, each converted to PromptData. It
                    // is removed from the body so it does not become a record field. A non-array
                    // value gives null from the "as" cast, and the loop then throws. A non-object
                    // element fails its cast. Both cases are answered with "Invalid PromptParams".
                    if (parsedRequest.ContainsKey("PromptParams"))
                    {
                        promptParams = new List<PromptData>();
                        foreach (var promptParam in parsedRequest["PromptParams"] as ArrayList)
                        {
                            PromptData promptData = RestAPIExtensions.ToObject<PromptData>((IDictionary<string, object>)promptParam);
                            promptParams.Add(promptData);
                        }
                        parsedRequest.Remove("PromptParams");
                    }
                }
                catch (Exception) { return new CustomExceptionHandler("ISM_4000", "Invalid PromptParams").response; }

                // The body pairs are processed in key order. This decides which entries already
                // exist when "PureValues" is reached: with keys Name, PureValues and Status, Name
                // has been added by then and Status has not.
                var parsedObject = parsedRequest.OrderBy(pair => pair.Key);
                // Appends "#" only when the name has none. "Incident" becomes "Incident#", while
                // "Change#Task" stays as it is.
                objectCommandData.ObjectType = boName.Contains("#") ? boName : boName + "#";
                if (parsedObject != null)
                {
                    foreach (var item in parsedObject)
                    {
                        // A field is added only if no field with that name exists yet. This is
                        // what lets values already inserted from PureValues win over top-level
                        // keys that sort after it.
                        if (objectCommandData.Fields.FirstOrDefault(f => f.Name == item.Key) == null)
                        {
                            objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                            {
                                Name = item.Key,
                                Value = item.Value?.ToString()
                            });
                        }

                        // Worked trace for the body
                        // {"Status":"Active","PureValues":{"Status":"A1"},"Name":"x"}. Name is
                        // added first. PureValues then adds Status="A1". The top-level Status is
                        // skipped because a Status field already exists. A key that sorts before
                        // PureValues, such as "Category", is replaced instead. Either way the
                        // PureValues value wins.
                        if (item.Key == "PureValues" && promptParmAttributeUpdated == TenantFeatureState.Off)
                        {
                            // When PureValues is not a JSON object, dictVal is null and the loop
                            // throws. The outer catch answers that with ISM_5000.
                            var dictVal = item.Value as Dictionary<string, object>;
                            foreach (var value in dictVal)
                            {
                                var existingVal = objectCommandData.Fields.FirstOrDefault(f => f.Name == value.Key);
                                if (existingVal != null)
                                {
                                    // Removing and then re-adding the entry moves it to the end of
                                    // the list with its new value.
                                    objectCommandData.Fields.Remove(existingVal);
                                    existingVal.Value = value.Value?.ToString();
                                    objectCommandData.Fields.Add(existingVal);
                                }
                                else
                                {
                                    objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                                    {
                                        Name = value.Key,
                                        Value = value.Value?.ToString()
                                    });
                                }
                            }
                        }
                    }
                    // The PureValues entry itself, whose value is only the dictionary's type text,
                    // is dropped before sending. When the feature is On this also means its
                    // contents are ignored entirely.
                    var purevalueField = objectCommandData.Fields.FirstOrDefault(f => f.Name == "PureValues");
                    if (purevalueField != null)
                    {
                        objectCommandData.Fields.Remove(purevalueField);
                    }
                }

                // The create counter is incremented only after the body has been parsed into
                // fields, so malformed bodies do not count as creates.
                RollupTenantCounter.AddCount(_context.ApplicationID(), TenantCounterObject.OdataCreateMethod, boName, 1);
                OBTATECIntegrationCreateBOResponse obtaTecIntegrationCreateBOResponse = null;
                // promptParams is non-null whenever the body carried PromptParams, even as an
                // empty array, and then the prompt-data create is used.
                if(promptParams != null)
                {
                    obtaTecIntegrationCreateBOResponse = saveBOInstance.CreateObjectWithPromptData(_context, objectCommandData, promptParams);
                }
                else
                {
                    obtaTecIntegrationCreateBOResponse = saveBOInstance.CreateObject(_context, objectCommandData);
                }
                
                if (obtaTecIntegrationCreateBOResponse != null)
                {
                    // An "Error" status with a reason is split on '*', and each part becomes one
                    // message. The reason "A*B" gives the two messages "A" and "B".
                    if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Error" &&
                        obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                    {
                        var reasons = obtaTecIntegrationCreateBOResponse.exceptionReason.Split('*');
                        if (obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                        {
                            apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, false);
                            return new CustomExceptionHandler("ISM_4000", reasons).response;

                        }
                    }
                    else if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Success")
                    {
                        // On success, the element type of the collection route is used to map the
                        // created record, and the response status is 201.
                        var pathContext = Request.ODataProperties().Path;
                        var collectionType = (IEdmCollectionType)pathContext.EdmType;
                        var entityType = (IEdmEntityType)collectionType.ElementType.Definition;
                        var boObjectInstance = obtaTecIntegrationCreateBOResponse.obj;
                        if (boObjectInstance != null)
                        {
                            var edmObject = edmObjectMapper.MapBusinessObjectToEdmEntityObject(entityType, boObjectInstance);
                            apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Post.ToString(), HttpStatusCode.Created, null, false);
                            var retVal = Request.CreateResponse(HttpStatusCode.Created, edmObject);
                            return ResponseMessage(retVal);
                        }
                    }
                }
                // Reached for a null response, an Error without a reason, a Success without a
                // record, or any other status. All of these are reported as ISM_5000.
                apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                return new CustomExceptionHandler("ISM_5000").response;
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, creation or mapping are logged with the tenant's
                // application ID and answered with ISM_5000.
                apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05403", SubSystemID.ODATA_API, new LoggingContext(_context.ApplicationID()), ex, "BusinessObjectController - Exception found at Post Endpoint");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// HTTP PUT method to update a business object instance
        /// </summary>
        /// <returns>Update a Business Object Meta Data.</returns>
        public async Task<IHttpActionResult> Put(string key)
        {
            ISessionContext _context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            var boName = (string)Request.Properties["ODataDataSource"];
            var queryContent = await Request.Content.ReadAsStringAsync();
            List<PromptData> promptParams = null;
            try
            {
                // Quotes around the key are trimmed for this check, so a key of "''" is rejected
                // before the body is examined.
                if (string.IsNullOrWhiteSpace(key.Trim('\'')))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object Key ").response;

                if (string.IsNullOrWhiteSpace(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (_context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                // The body has already been read, but it is validated only after the key, the name
                // and the context.
                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;

                boName = boName.Replace("__", "#");
                // Same feature switch as in Post. Here it also decides whether values pass through
                // UpdateBusinessObjectHelper.ParseDate.
                var promptParmAttributeUpdated = updateBusinessObjectHelper.FeatureState(_context.ApplicationID());

                // Unlike Post, the update counter is incremented before the body is parsed, so
                // bodies that fail to parse are still counted.
                RollupTenantCounter.AddCount(_context.ApplicationID(), TenantCounterObject.OdataUpdateMethod, boName, 1);
            
                // This serializer keeps the default MaxJsonLength, so a body over that limit
                // throws and ends in ISM_5000.
                var parsedRequest = new JavaScriptSerializer()
                                                        .Deserialize<Dictionary<string, object>>(queryContent);

                try
                {
                    // Same handling as in Post: a malformed PromptParams value returns "Invalid
                    // PromptParams", and a valid one is removed from the field set.
                    if (parsedRequest.ContainsKey("PromptParams"))
                    {
                        promptParams = new List<PromptData>();
                        foreach (var promptParam in parsedRequest["PromptParams"] as ArrayList)
                        {
                            PromptData promptData = RestAPIExtensions.ToObject<PromptData>((IDictionary<string, object>)promptParam);
                            promptParams.Add(promptData);
                        }
                        parsedRequest.Remove("PromptParams");
                    }
                }
                catch (Exception) { return new CustomExceptionHandler("ISM_4000", "Invalid PromptParams").response; }

                ObjectCommandData objectCommandData = new ObjectCommandData()
                {
                    Fields = new List<ObjectCommandDataFieldValue>()
                };
                // The key is upper-cased and then its quotes are trimmed, so "'ab12'" becomes
                // "AB12".
                objectCommandData.ObjectId = key.ToUpper().Trim('\'');
                objectCommandData.ObjectType = boName.Contains("#") ? boName : boName + "#";
                if (parsedRequest != null)
                {
                    // Ordering by the boolean Key == "PureValues" puts false before true, so
                    // PureValues is processed last. OrderBy is stable, so the other keys keep the
                    // order the dictionary enumerates them in.
                    foreach (var item in parsedRequest.OrderBy(pair => pair.Key == "PureValues"))
                    {
                        // Support for DocumentManagement Attachment
                        if (item.Value != null && item.Value.GetType().Name == "Dictionary`2" && ((Dictionary<string, object>)item.Value).Count == 2 && ((Dictionary<string, object>)item.Value).ContainsKey("type") && ((Dictionary<string, object>)item.Value)["type"].ToString() == "file")
                        {
                            // An attachment is a value object with exactly two entries, one of
                            // them "type" with value "file", for example
                            // {"Photo":{"type":"file","value":"x"}}. The text under "value" goes
                            // to GetFileBinaryData, and the bytes are sent as BinaryData with no
                            // Value. A missing "value" entry throws and ends in ISM_5000.
                            byte[] fileBinaryData = updateBusinessObjectInstance.GetFileBinaryData(_context, ((Dictionary<string, object>)item.Value)["value"].ToString());
                            objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                            {
                                Name = item.Key,
                                BinaryData = fileBinaryData
                            });
                        }
                        else
                        {
                            // With the feature Off, each value is passed through ParseDate. With
                            // it On, the raw text is sent.
                            objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                            {
                                Name = item.Key,
                                Value = promptParmAttributeUpdated == TenantFeatureState.Off ? UpdateBusinessObjectHelper.ParseDate(item.Value?.ToString()) : item.Value?.ToString() // Handling Datetime Format 
                            });
                            // Unlike Post, PureValues here only overrides fields that already
                            // exist. Names that do not appear at top level are ignored. Because
                            // PureValues is processed last, every top-level field already exists
                            // by then. For
                            // {"Status":"Active","PureValues":{"Status":"A1","Extra":"y"}}, Status
                            // becomes "A1" and Extra is dropped.
                            if (item.Key == "PureValues" && promptParmAttributeUpdated == TenantFeatureState.Off)
                            {
                                var dictVal = item.Value as Dictionary<string, object>;
                                foreach (var value in dictVal)
                                {
                                    var existingVal = objectCommandData.Fields.FirstOrDefault(f => f.Name == value.Key);
                                    if (existingVal != null)
                                    {
                                        objectCommandData.Fields.Remove(existingVal);
                                        existingVal.Value = UpdateBusinessObjectHelper.ParseDate(value.Value?.ToString());
                                        objectCommandData.Fields.Add(existingVal);
                                    }
                                }
                            }
                        }
                    }
                    // The PureValues entry itself is removed so its dictionary text is not saved
                    // as a field.
                    var purevalueField = objectCommandData.Fields.FirstOrDefault(f => f.Name == "PureValues");
                    if (purevalueField != null)
                    {
                        objectCommandData.Fields.Remove(purevalueField);
                    }
                }



                OBTATECIntegrationUpdateBOResponse obtaTecIntegrationUpdateBOResponse = null;
  
                // The action text "Update" is passed to both update calls. The prompt variant is
                // used whenever PromptParams was present in the body.
                if (promptParams == null)
                {
                   obtaTecIntegrationUpdateBOResponse = updateBusinessObjectInstance.UpdateBusinessObject(_context, _context.SessionKey(), _context.ApplicationID(), objectCommandData, "Update");
                }
                else
                {
                   obtaTecIntegrationUpdateBOResponse = updateBusinessObjectInstance.UpdateBusinessObjectWithPromptData(_context, _context.SessionKey(), _context.ApplicationID(), objectCommandData, promptParams, "Update");
                }

                if (obtaTecIntegrationUpdateBOResponse != null)
                {
                    if (obtaTecIntegrationUpdateBOResponse.status != null &&
                        obtaTecIntegrationUpdateBOResponse.status == "Error" &&
                        obtaTecIntegrationUpdateBOResponse.exceptionReason != null)
                    {
                        // As in Post, an error reason is split on '*' into separate messages for
                        // ISM_4000.
                        var reasons = obtaTecIntegrationUpdateBOResponse.exceptionReason.Split('*');
                        if (obtaTecIntegrationUpdateBOResponse.exceptionReason != null)
                        {
                            apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Put.ToString(), HttpStatusCode.BadRequest, null, false);
                            return new CustomExceptionHandler("ISM_4000", reasons).response;
                        }
                    }
                    else if (obtaTecIntegrationUpdateBOResponse.status != null &&
                        obtaTecIntegrationUpdateBOResponse.status == "Success")
                    {
                        var pathContext = Request.ODataProperties().Path;
                        // On a keyed path the path type is the entity type itself, so it is looked
                        // up by full name and used to map the updated record.
                        var entityType = (IEdmEntityType)Request.GetModel().FindType(pathContext.EdmType.FullTypeName());
                        var boObjectInstance = obtaTecIntegrationUpdateBOResponse.obj;
                        if (boObjectInstance != null)
                        {
                            var edmObject = edmObjectMapper.MapBusinessObjectToEdmEntityObject(entityType, boObjectInstance);
                            apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Put.ToString(), HttpStatusCode.OK, null, false);
                            var retVal = Request.CreateResponse(HttpStatusCode.OK, edmObject);
                            return ResponseMessage(retVal);
                        }
                    }
                }
                // Reached for a null response, an Error without a reason, a Success without a
                // record, or any other status.
                apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Put.ToString(), HttpStatusCode.InternalServerError, null, false);
                return new CustomExceptionHandler("ISM_5000").response;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and answered with ISM_5000. This catch pushes no telemetry
                // event.
                _logger.LogError("APP-ODA-05404", SubSystemID.ODATA_API, new LoggingContext(_context.ApplicationID()), ex, "BusinessObjectController - Exception found at Put endpoint");
                return new CustomExceptionHandler("ISM_5000").response;
            }

        }

        /// <summary>
        /// HTTP PATCH method to update a business object instance
        /// </summary>
        /// <returns>Update a Business Object Meta Data.</returns>
        public async Task<IHttpActionResult> Patch(string key)
        {
            ISessionContext _context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            var boName = (string)Request.Properties["ODataDataSource"];
            List<PromptData> promptParams = null;
            try
            {
                // The body is read inside the try, so a failure while reading it is logged and
                // answered with ISM_5000.
                var queryContent = await Request.Content.ReadAsStringAsync();

                if (string.IsNullOrWhiteSpace(key.Trim('\'')))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object Key ").response;


                if (string.IsNullOrWhiteSpace(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (_context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;
                boName = boName.Replace("__", "#");

                RollupTenantCounter.AddCount(_context.ApplicationID(), TenantCounterObject.OdataUpdateMethod, boName, 1);

                var parsedRequest = new JavaScriptSerializer()
                                                            .Deserialize<Dictionary<string, object>>(queryContent);
               
                // Any failure while reading PromptParams is ignored. promptParams then keeps the
                // entries added before the failure, and PromptParams stays in parsedRequest, so it
                // is also sent as an ordinary field.
                try
                {
                    if (parsedRequest.ContainsKey("PromptParams"))
                    {
                        promptParams = new List<PromptData>();
                        foreach (var promptParam in parsedRequest["PromptParams"] as ArrayList)
                        {
                            PromptData promptData = RestAPIExtensions.ToObject<PromptData>((IDictionary<string, object>)promptParam);
                            promptParams.Add(promptData);
                        }
                        parsedRequest.Remove("PromptParams");
                    }
                }
                catch (Exception) { }

                ObjectCommandData objectCommandData = new ObjectCommandData();

                objectCommandData.Fields = new List<ObjectCommandDataFieldValue>();
                objectCommandData.ObjectId = key.ToUpper().Trim('\'');
                objectCommandData.ObjectType = boName.Contains("#") ? boName : boName + "#";
                if (parsedRequest != null)
                {
                    // Every pair becomes a field exactly as sent, in dictionary order. There is no
                    // PureValues override, no ParseDate and no attachment handling, and nested
                    // objects are sent as their ToString text.
                    foreach (var item in parsedRequest)
                    {
                        objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                        {
                            Name = item.Key,
                            Value = item.Value?.ToString()
                        });

                    }
                }

                OBTATECIntegrationUpdateBOResponse obtaTecIntegrationUpdateBOResponse = null;
                if (promptParams == null)
                {
                    obtaTecIntegrationUpdateBOResponse = updateBusinessObjectInstance.UpdateBusinessObject(_context, _context.SessionKey(), _context.ApplicationID(), objectCommandData, "Update");
                }
                else
                {
                    obtaTecIntegrationUpdateBOResponse = updateBusinessObjectInstance.UpdateBusinessObjectWithPromptData(_context, _context.SessionKey(), _context.ApplicationID(), objectCommandData, promptParams, "Update");
                }

                // Handles the response the same way as Put, including the '*' split of error
                // reasons and the ISM_5000 fallback.
                if (obtaTecIntegrationUpdateBOResponse != null)
                {
                    if (obtaTecIntegrationUpdateBOResponse.status != null &&
                        obtaTecIntegrationUpdateBOResponse.status == "Error" &&
                        obtaTecIntegrationUpdateBOResponse.exceptionReason != null)
                    {
                        var reasons = obtaTecIntegrationUpdateBOResponse.exceptionReason.Split('*');
                        if (obtaTecIntegrationUpdateBOResponse.exceptionReason != null)
                        {
                            apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Put.ToString(), HttpStatusCode.BadRequest, null, false);
                            return new CustomExceptionHandler("ISM_4000", reasons).response;
                        }
                    }
                    else if (obtaTecIntegrationUpdateBOResponse.status != null &&
                        obtaTecIntegrationUpdateBOResponse.status == "Success")
                    {
                        var pathContext = Request.ODataProperties().Path;
                        // The updated record is mapped with the entity type found from the keyed
                        // path's type name.
                        var entityType = (IEdmEntityType)Request.GetModel().FindType(pathContext.EdmType.FullTypeName());
                        var boObjectInstance = obtaTecIntegrationUpdateBOResponse.obj;
                        if (boObjectInstance != null)
                        {
                            var edmObject = edmObjectMapper.MapBusinessObjectToEdmEntityObject(entityType, boObjectInstance);
                            apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Put.ToString(), HttpStatusCode.OK, null, false);
                            var retVal = Request.CreateResponse(HttpStatusCode.OK, edmObject);
                            return ResponseMessage(retVal);
                        }
                    }
                }
                apiTelemetry.PushServerEvent(_context, boName, HttpMethod.Put.ToString(), HttpStatusCode.InternalServerError, null, false);
                return new CustomExceptionHandler("ISM_5000").response;
            }
            catch (Exception ex)
            {
                // Exceptions are logged under their own code and answered with ISM_5000, without a
                // telemetry event.
                _logger.LogError("APP-ODA-05405", SubSystemID.ODATA_API, new LoggingContext(_context.ApplicationID()), ex, "BusinessObjectController - Exception found at Patch endpoint");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// HTTP Delete method to delete a business object instance
        /// </summary>
        /// <returns>Archive the Business Object Meta Data.</returns>
        public IHttpActionResult Delete(string key)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            var boName = (string)Request.Properties["ODataDataSource"];

            try
            {
                // Delete checks the name first, then the key, then the context. A request missing
                // several of these reports only the first problem.
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Business object cannot be empty").response;


                if (string.IsNullOrWhiteSpace(key.Trim('\'')))
                    return new CustomExceptionHandler("ISM_4000", "Key value cannot be empty").response;

                if (sessionContext == null)
                    return new CustomExceptionHandler("ISM_4001").response;


                boName = boName.Replace("__", "#");

                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.OdataDeleteMethod, boName, 1);

                // The key is upper-cased but its quotes are not trimmed, so "'ab'" is passed as
                // "'AB'".
                var iServiceManagerResponse = archiveBusinessObjectInstance.DeleteObject(sessionContext, boName, key.ToUpper());

                // The null-conditional check sends a null response to the else branch as well as
                // any status other than "Success".
                if (iServiceManagerResponse?.status == "Success")
                {
                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Delete.ToString(), HttpStatusCode.NoContent, null, false);
                    var retVal = Request.CreateResponse(HttpStatusCode.NoContent);
                    return ResponseMessage(retVal);
                }
                else
                {
                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Delete.ToString(), HttpStatusCode.BadRequest, null, false);
                    // The helper's exceptionReason is returned as one message, without the '*'
                    // split the create and update actions use.
                    return new CustomExceptionHandler("ISM_4000", iServiceManagerResponse.exceptionReason).response;
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Delete.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05406", SubSystemID.ODATA_API, new LoggingContext(sessionContext.ApplicationID()), ex, "BusinessObjectController - Exception found at Delete business object");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Retrives the child objects with pagination.
        /// </summary>
        /// <param name="key">Key value.</param>
        /// <param name="navigation">Navigation Property name.</param>
        /// <param name="parentBoName">Parent Business Object Name.</param>
        /// <param name="childBoName">Child Business Object Name</param>
        /// <param name ="TargetentityType">EDM model instance.</param>
        [System.Web.Http.AcceptVerbs("GET")]
        public IHttpActionResult GetNavigation(string key, string navigation, string parentBoName, string childBoName, [FromODataUri] IEdmEntityType TargetentityType)
        {
            // childBoName keeps the name exactly as routed. Unlike the other actions, no "__"
            // replacement is applied before it is counted or queried.
            var childBoNameString = childBoName;
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (string.IsNullOrEmpty(childBoName))
                    return new CustomExceptionHandler("ISM_4000", "Business object cannot be empty").response;

                if (string.IsNullOrWhiteSpace(key.Trim('\'')))
                    return new CustomExceptionHandler("ISM_4000", "Key value cannot be empty").response;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                // The request is counted under the child object's name rather than the parent's.
                RollupTenantCounter.AddCount(context.ApplicationID(), TenantCounterObject.OdataApiRequest, childBoNameString, 1);

                var path = Request.ODataProperties().Path;
                // The last path segment is expected to be a navigation property. If it is not, the
                // "as" cast gives null, the next line throws, and the request ends in ISM_5000.
                var navigationSegment = path.Segments.Last() as NavigationPropertySegment;
                var TentityType = navigationSegment.NavigationProperty.ToEntityType();
                var entityType = path.EdmType;
                // The query options are parsed against a model built for the child object from the
                // session context, using the navigation's target type, and not against the
                // request's model.
                IEdmModel childEdmModel = ((IEdmProvider)new EdmProvider()).GetEdmModelFromSessionContext(childBoName, context);
                var oDataQueryOptions = new ODataQueryOptions(new ODataQueryContext(childEdmModel, TentityType, path), Request);
                Dictionary<string, string> reqestParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in Request.GetQueryNameValuePairs()) reqestParams[pair.Key] = pair.Value;
                string queryString;
                reqestParams.TryGetValue("$search", out queryString);
                // As in Get, only non-nullable structural properties declared directly on the
                // target type count as required.
                var requiredFields = TentityType.DeclaredProperties
                                    .Where(s => !s.Type.IsNullable && s.PropertyKind == EdmPropertyKind.Structural)
                                    .ToList();
                try
                {
                    var filter = oDataQueryOptions.Filter;
                    if (filter != null)
                    {
                        var query = filter.FilterClause;
                    }

                    // The same $top cap as the collection Get applies to navigation reads.
                    if (oDataQueryOptions.Top != null && oDataQueryOptions.Top.Value > ODataConstants.MAX_DATA_CAP)
                        return new CustomExceptionHandler("ISM_4000", String.Format("You cannot query more than {0} records", ODataConstants.MAX_DATA_CAP)).response;

                    if (oDataQueryOptions.SelectExpand != null)
                        this.Request.ODataProperties().SelectExpandClause = oDataQueryOptions.SelectExpand.SelectExpandClause;
                }
                catch (ODataException)
                {
                    return new CustomExceptionHandler("ISM_4000", "No such entry exists").response;
                }

                // Both link columns default to "RecId" and are overwritten only when the
                // relationship lookup supplies FKField or PKField.
                string FKName = "RecId";
                string PKName = "RecId";
                List<List<WebServiceBusinessObject>> boObjectInstanceList = null;
                // The lookup returns relationship column names under keys such as FKField and
                // PKField. An empty result means the relationship has no plain link columns, and
                // the fusion link query path is used instead.
                var relatioLinkFieldName = UpdateBusinessObjectHelper.GetLinkFeildNameByRelationId(navigation, parentBoName, context);

                if (relatioLinkFieldName.Count > 0)
                {
                    foreach (var boF in relatioLinkFieldName)
                    {
                        switch (boF.Key)
                        {
                            case "FKField":
                                // The "(other)" marker is stripped from the column name, so
                                // "RelObjectRecID1(other)" becomes "RelObjectRecID1".
                                FKName = boF.Value.Replace("(other)", "");
                                break;
                            case "PKField":
                                PKName = boF.Value?.Replace("(other)", "");
                                break;
                        }

                    }

                    // In the forward direction, child records whose FK column equals the
                    // upper-cased parent key are returned. In the reverse direction, the helper
                    // matches by primary key using both object names and both columns.
                    if (!UpdateBusinessObjectHelper.isRelationShipReverse(navigation, parentBoName, context))
                    {
                        boObjectInstanceList = odataTransactionHelper.GetBusinessObjectInstanceListWithFKMatch(context, childBoName, key.ToUpper(), FKName);
                    }
                    else 
                    {
                        boObjectInstanceList = odataTransactionHelper.GetBusinessObjectInstanceListWithPKMatch(context, childBoName, parentBoName, FKName, PKName, key.ToUpper());
                    }

                }
                else
                {
                    // Only this branch passes the query options, $search and the required fields
                    // along. The FK and PK matches above receive none of them. The key goes to the
                    // query builder as given, without upper-casing.
                    List<string> getFusionLinkQuery = UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(context, navigation, parentBoName, key, UpdateBusinessObjectHelper.isRelationShipReverse(navigation, parentBoName, context));
                    boObjectInstanceList = odataTransactionHelper.GetBusinessObjectInstanceListWithFusionLink(context, childBoNameString, getFusionLinkQuery, oDataQueryOptions, queryString, requiredFields);
                }
                HttpResponseMessage retVal = null;
                if (boObjectInstanceList != null && boObjectInstanceList.Any())
                {
                    // The whole list is mapped with the navigation's target type.
                    var edmObject = edmObjectMapper.MapBusinessObjectsListToEdmEntityObjectList(TentityType, boObjectInstanceList);
                    apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Get.ToString(), HttpStatusCode.OK, childBoName, false);
                    // A collection-valued navigation returns a feed. A single-valued one returns
                    // only the first mapped object.
                    if (entityType is IEdmCollectionType)
                    {
                        var edmBoInstance = new EdmEntityObjectCollection(new EdmCollectionTypeReference((IEdmCollectionType)entityType), edmObject);
                        retVal = this.Request.CreateResponse(HttpStatusCode.OK, edmBoInstance);
                    }
                    else
                        retVal = this.Request.CreateResponse(HttpStatusCode.OK, edmObject[0]);
                }
                else
                    retVal = this.Request.CreateResponse(HttpStatusCode.OK, "No instances found.");

                // When nothing matched, the response is still 200, with the plain string "No
                // instances found." as its body.
                return ResponseMessage(retVal);
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
                _logger.LogError("APP-ODA-05407", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at GetNavigation");
                // Unlike most actions, the exception message is included in the ISM_5000 response.
                return new CustomExceptionHandler("ISM_5000", "Exception Occurred at GetNavigation endpoint", ex.Message).response;
            }
        }

        /// <summary>
        /// Create the specified links. In this case , create "other": reference cust_rel_1 for link Employee.RelObjectRecID1 to Customer.RecID
        /// </summary>
        /// <param name="key"> This is the Primary key of the source BO, Employee_RecID in the example.</param>
        /// <param name="navigation">collection Navigation Property name (In this example "other": reference) To query the custom_rel_1 property, use ~/Customer?$expand=cust_rel_1($filter=StringField eq 'a'). If querying the reverse direction, use ~/Employee?$expand=RelatedObjectReferences($filter=contains(Name,'r'))</param>
        /// <param name="childBoName">child Business Object Name (Customer)</param>
        /// <param name="parentBoName">parent Business Object Name (employee)</param>
        [System.Web.Http.AcceptVerbs("POST")]
        public IHttpActionResult CreateNavigationRefForOnetoMany(string key, string navigation, string childBoName, string parentBoName)
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            // The body is read synchronously by blocking on the task's Result.
            var queryContent = Request.Content.ReadAsStringAsync().Result;
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                // The body must be a JSON array with one element per child record to create. Its
                // Count decides how many commands are prepared.
                var objects = JArrayCustomWrapper.Parse(queryContent, null);
                var objectCommandDataList = new List<ObjectCommandData>();

                for (int i = 0; i < objects.Count; i++)
                {
                    ObjectCommandData objectCommandData = new ObjectCommandData()
                    {
                        Fields = new List<ObjectCommandDataFieldValue>()
                    };
                    objectCommandDataList.Add(objectCommandData);
                }

                // The relationship's link columns are written into each new child so that it
                // points at the parent.
                IDictionary<string, string> relatioLinkFieldName = UpdateBusinessObjectHelper.GetLinkFeildNameByRelationId(navigation, parentBoName, context);

                //Adding links from relation Info
                if (relatioLinkFieldName.Count > 0)
                {
                    for (int i = 0; i < objectCommandDataList.Count; i++)
                    {
                        foreach (KeyValuePair<string, string> item in relatioLinkFieldName)
                        {
                            switch (item.Key)
                            {
                                // FKCategoryField receives the parent object's name and FKField
                                // receives the key exactly as routed, not upper-cased or trimmed.
                                // PKField adds nothing. With parent "Employee" and key "ABC", each
                                // child gets the category column "Employee" and the FK column
                                // "ABC".
                                case "FKCategoryField":
                                    objectCommandDataList[i].Fields.Add(new ObjectCommandDataFieldValue()
                                    {
                                        Name = item.Value.Replace("(other)", ""),
                                        Value = parentBoName
                                    });
                                    break;
                                case "FKField":
                                    objectCommandDataList[i].Fields.Add(new ObjectCommandDataFieldValue()
                                    {
                                        Name = item.Value.Replace("(other)", ""),
                                        Value = key
                                    });
                                    break;
                                case "PKField":
                                    break;
                            }
                        }
                    }
                }

                var index = 0;
                // Body properties are added after the link columns. index advances only for
                // elements that are JSON objects, pairing the nth object element with the nth
                // prepared command.
                foreach (JObject root in objects.Children<JObject>())
                {
                    foreach (JProperty child in root.Properties())
                    {
                        objectCommandDataList[index].Fields.Add(new ObjectCommandDataFieldValue()
                        {
                            Name = child.Name,
                            Value = child.Value.ToString()
                        });
                    }

                    // The type is always the child name plus "#", with no "__" replacement and no
                    // check for an existing "#".
                    objectCommandDataList[index].ObjectType = childBoName + "#";
                    index++;
                }

                // Children are created one at a time. The first "Error" response that has a reason
                // stops the loop with ISM_4000. Children created before it are not removed by this
                // method, and other statuses are not checked.
                for (int i = 0; i < objectCommandDataList.Count; i++)
                {
                    var obtaTecIntegrationCreateBOResponse = saveBOInstance.CreateObject(context, objectCommandDataList[i]);
                    if (obtaTecIntegrationCreateBOResponse != null)
                    {
                        if (obtaTecIntegrationCreateBOResponse.status != null &&
                            obtaTecIntegrationCreateBOResponse.status == "Error" &&
                            obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                        {
                            var reasons = obtaTecIntegrationCreateBOResponse.exceptionReason.Split('*');
                            if (obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                            {
                                return new CustomExceptionHandler("ISM_4000", reasons).response;

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and answered with ISM_4000, with the exception message
                // attached.
                _logger.LogError("APP-ODA-05408", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at CreateNavigationRefForOnetoOne");
                return new CustomExceptionHandler("ISM_4000", "Error Occrured at CreateNavigationRefForOnetoMany", ex.Message).response;
            }
            // This fixed success message is returned whenever the loop completes, whatever the
            // individual non-Error statuses were.
            return new CustomExceptionHandler("ISM_2000", "Sucessfully Created the link with n Entries in Child BO").response;
        }

        /// <summary>
        /// Create the specified links. In this case , create "other": reference cust_rel_1 for link Employee.RelObjectRecID1 to Customer.RecID
        /// </summary>
        /// <param name="key"> This is the Primary key of the source BO, Employee_RecID in the example.</param>
        /// <param name="navigation">Navigation Property name (In this example "other": reference) To query the custom_rel_1 property, use ~/Customer?$expand=cust_rel_1($filter=StringField eq 'a'). If querying the reverse direction, use ~/Employee?$expand=RelatedObjectReferences($filter=contains(Name,'r'))</param>
        /// <param name="childBoName">child Business Object Name (Customer)</param>
        /// <param name="parentBoName">parent Business Object Name (employee)</param>
        [System.Web.Http.AcceptVerbs("PUT", "PATCH")]
        public IHttpActionResult CreateNavigationRefForOnetoOne(string key, string navigation, string childBoName, string parentBoName)
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            var queryContent = Request.Content.ReadAsStringAsync().Result;
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                var objectCommandData = new ObjectCommandData()
                {
                    Fields = new List<ObjectCommandDataFieldValue>()
                };

                // The body is a single JSON object here, not an array, so exactly one child record
                // is created.
                var json_serializer = new JavaScriptSerializer();
                var objects = json_serializer.Deserialize<Dictionary<string, object>>(queryContent);
                objectCommandData.ObjectType = childBoName + "#";

                // The same link columns as in the one-to-many case are added first: the category
                // column gets the parent name and the FK column gets the key as routed.
                IDictionary<string, string> relatioLinkFieldName = UpdateBusinessObjectHelper.GetLinkFeildNameByRelationId(navigation, parentBoName, context);

                //Adding links from relation Info
                if (relatioLinkFieldName.Count > 0)
                {
                    foreach (KeyValuePair<string, string> item in relatioLinkFieldName)
                    {
                        switch (item.Key)
                        {
                            case "FKCategoryField":
                                objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                                {
                                    Name = item.Value.Replace("(other)", ""),
                                    Value = parentBoName
                                });
                                break;
                            case "FKField":
                                objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                                {
                                    Name = item.Value.Replace("(other)", ""),
                                    Value = key
                                });
                                break;
                            case "PKField":
                                break;
                        }
                    }
                }


                // Body pairs are added after the link columns without a duplicate check. A body
                // key equal to a link column name adds a second field of that name.
                if (objects != null)
                {
                    foreach (var objPair in objects)
                    {
                        objectCommandData.Fields.Add(new ObjectCommandDataFieldValue()
                        {
                            Name = objPair.Key,
                            Value = objPair.Value.ToString()
                        });
                    }
                }

                // The create is counted under the data-source name, while telemetry below uses the
                // parent and child names.
                RollupTenantCounter.AddCount(context.ApplicationID(), TenantCounterObject.OdataCreateMethod, boName, 1);
                var obtaTecIntegrationCreateBOResponse = saveBOInstance.CreateObject(context, objectCommandData);
                if (obtaTecIntegrationCreateBOResponse != null)
                {
                    if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Error" &&
                        obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                    {
                        var reasons = obtaTecIntegrationCreateBOResponse.exceptionReason.Split('*');
                        if (obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                        {
                            apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, childBoName, false);
                            return new CustomExceptionHandler("ISM_4000", reasons).response;

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
                _logger.LogError("APP-ODA-05409", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at CreateNavigationRefForOnetoOne");
                return new CustomExceptionHandler("ISM_5000", "Exception Occurred at CreateNavigationRefForOnetoOne endpoint", ex.Message).response;
            }
            // A null response or any non-Error status reaches this success path and returns
            // ISM_2000.
            apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Post.ToString(), HttpStatusCode.OK, childBoName, false);
            return new CustomExceptionHandler("ISM_2000", "Sucessfully Created the link").response;
        }


        /// <summary>
        /// Delete the specified links.
        /// </summary>
        /// <param name="key"> This is the Primary key of the source BO, Employee_RecID in the example.</param>
        /// <param name="navigation">Navigation Property name (In this example "other": reference) To query the custom_rel_1 property, use ~/Customer?$expand=cust_rel_1($filter=StringField eq 'a'). If querying the reverse direction, use ~/Employee?$expand=RelatedObjectReferences($filter=contains(Name,'r'))</param>
        /// <param name="childBoName">child Business Object Name (Customer)</param>
        /// <param name="parentBoName">parent Business Object Name (employee)</param>
        [System.Web.Http.AcceptVerbs("DELETE")]
        public IHttpActionResult DeleteNavigationRef(string key, string navigation, string parentBoName, string childBoName)
        {
            // The child object name is what gets counted, queried and deleted from.
            var boName = childBoName;
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // The same ISM_4000 message is used for an empty child name and an empty parent
                // name.
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (string.IsNullOrEmpty(parentBoName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (string.IsNullOrEmpty(childBoName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                RollupTenantCounter.AddCount(context.ApplicationID(), TenantCounterObject.OdataDeleteMethod, boName, 1);
                string FKName = "RecId";
                // Only the FK column is taken from the relationship. It stays "RecId" when the
                // lookup returns nothing.
                var relatioLinkFieldName = UpdateBusinessObjectHelper.GetLinkFeildNameByRelationId(navigation, parentBoName, context);
                if (relatioLinkFieldName.Count > 0)
                {
                    foreach (var boF in relatioLinkFieldName)
                    {
                        if (boF.Key == "FKField")
                            FKName = boF.Value.Replace("(other)", "");
                    }
                }
                int delCounter = 0;
                // Every child record whose FK column equals the upper-cased parent key is fetched
                // for deletion.
                var boObjectInstanceList = odataTransactionHelper.GetBusinessObjectInstanceListWithFKMatch(context, boName, key.ToUpper(), FKName);
                foreach (List<WebServiceBusinessObject> webserviceObj in boObjectInstanceList)
                {

                    WebServiceBusinessObject wbo = webserviceObj.FirstOrDefault();
                    if (wbo != null)
                    {
                        // Each child is deleted by its own RecID, upper-cased. A null response
                        // makes the status check throw, and the request ends in ISM_5000.
                        OBTATECIntegrationDeleteBOResponse iServiceManagerResponse = archiveBusinessObjectInstance.DeleteObject(context, boName, wbo.RecID.ToUpper());
                        if (iServiceManagerResponse.status == "Success")
                        {
                            delCounter++;
                        }
                        else
                        {
                            apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Delete.ToString(), HttpStatusCode.BadRequest, childBoName, false);
                            // The first failed delete stops the loop and reports its reason.
                            // Children already deleted stay deleted, and delCounter is not
                            // reported.
                            return new CustomExceptionHandler("ISM_4000", iServiceManagerResponse.exceptionReason).response;
                        }
                    }
                }
                // A parent with no matching children also gets 204 No Content.
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Delete.ToString(), HttpStatusCode.NoContent, childBoName, false);
                var retVal = Request.CreateResponse(HttpStatusCode.NoContent);
                return ResponseMessage(retVal);
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Delete.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
                _logger.LogError("APP-ODA-05410", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at DeleteNavigationRef");
                return new CustomExceptionHandler("ISM_5000", "Exception Occurred at DeleteNavigationRef endpoint: ", ex.Message).response;
            }
        }

        /// <summary>
        /// Retrieves the response for upsert operation for business object meta data instance.
        /// </summary>
        /// <returns>Update/Create a Business Object Meta Data.</returns>
        [HttpPost]
        public IHttpActionResult ExecuteUpsert()
        {
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            String boName = (string)Request.Properties["ODataDataSource"];
            try
            {
                // The upsert helper is bound to this request's session context. It validates the
                // payload and performs the upsert.
                UpsertBusinessObjectHelper upsertFilterHelper = new UpsertBusinessObjectHelper(context);
                string queryContent = Request.Content.ReadAsStringAsync().Result;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                if (string.IsNullOrWhiteSpace(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;

                // As in Post, "#" is appended only when the name has none. No "__" replacement is
                // done here.
                string objectType = boName.Contains("#") ? boName : boName + "#";
                UpsertRequestModel upsertRequestModel;

                // Validate produces the request model through its out parameter. The counter below
                // is incremented only when Validate returns without throwing.
                upsertFilterHelper.Validate(objectType, queryContent, out upsertRequestModel);
                RollupTenantCounter.AddCount(context.ApplicationID(), TenantCounterObject.OdataUpdateMethod, boName, 1);

                var iServiceTransactionResponse = upsertFilterHelper.UpsertBusinessObject(objectType, upsertRequestModel);
                if (iServiceTransactionResponse != null)
                {
                    var pathContext = Request.ODataProperties().Path;
                    var entityType = (IEdmEntityType)Request.GetModel().FindType(pathContext.EdmType.FullTypeName());

                    IList<IEdmEntityObject> edmObject = new List<IEdmEntityObject>();
                    // Each returned business object's record is mapped with the entity type found
                    // from the path.
                    foreach (var boObjectInstance in iServiceTransactionResponse.BusinessObjects.ToList().Select(x => x.obj))
                    {
                        edmObject.Add(edmObjectMapper.MapBusinessObjectToEdmEntityObject(entityType, boObjectInstance));
                    }
                    if (edmObject != null && edmObject.Any())
                    {
                        // A non-nullable collection type is built around the entity type, so the
                        // formatter writes the upserted records as a feed.
                        var edmBoInstance = new EdmEntityObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(new EdmEntityTypeReference(entityType, false))), edmObject);
                        apiTelemetry.PushServerEvent(context, boName, HttpMethod.Post.ToString(), HttpStatusCode.OK, null, false);

                        // The count reported to the formatter is the number of mapped records, not
                        // a total from the store.
                        Request.ODataProperties().TotalCount = (long)edmObject.Count;
                        var retVal = this.Request.CreateResponse(HttpStatusCode.OK, edmBoInstance);
                        return ResponseMessage(retVal);
                    }
                }
            }
            catch (Exception e) when (e.Message == "PayloadValidation")
            {
                // A thrown exception whose message is exactly "PayloadValidation" is answered with
                // its inner exception's message as ISM_4000 and BadRequest telemetry. An exception
                // without an inner exception would throw again here.
                apiTelemetry.PushServerEvent(context, boName, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, true);
                _logger.LogError("APP-ODA-05412", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), e, "BusinessObjectController - Exception found at ExecuteUpsert");
                return new CustomExceptionHandler("ISM_4000", e.InnerException.Message).response;
            }
            catch (Exception e)
            {
                // Any other exception is answered with ISM_4000 carrying its message, though
                // telemetry records it as InternalServerError.
                apiTelemetry.PushServerEvent(context, boName, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, true);
                _logger.LogError("APP-ODA-05412", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), e, "BusinessObjectController - Exception found at ExecuteUpsert");
                return new CustomExceptionHandler("ISM_4000", e.Message).response;
            }
            // Reached when the upsert returns null or no records. The answer is an empty 503
            // response.
            return ResponseMessage(new HttpResponseMessage() { StatusCode = HttpStatusCode.ServiceUnavailable });
        }

        /// <summary>
        /// Retrieves the response for upsert operation for business object meta data instance.
        /// </summary>
        /// <returns>Update/Create a Business Object Meta Data.</returns>
        [HttpPost]
        public IHttpActionResult ExecuteUpsertDetailed()
        {
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            String boName = (string)Request.Properties["ODataDataSource"];
            try
            {
                UpsertBusinessObjectHelper upsertFilterHelper = new UpsertBusinessObjectHelper(context);
                string queryContent = Request.Content.ReadAsStringAsync().Result;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                if (string.IsNullOrWhiteSpace(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;

                // Validation, counting and upserting follow ExecuteUpsert exactly. Only the shape
                // of the success response differs.
                string objectType = boName.Contains("#") ? boName : boName + "#";
                UpsertRequestModel upsertRequestModel;

                upsertFilterHelper.Validate(objectType, queryContent, out upsertRequestModel);
                RollupTenantCounter.AddCount(context.ApplicationID(), TenantCounterObject.OdataUpdateMethod, boName, 1);

                var iServiceTransactionResponse = upsertFilterHelper.UpsertBusinessObject(objectType, upsertRequestModel);
                if (iServiceTransactionResponse != null)
                {
                    var pathContext = Request.ODataProperties().Path;
                    var entityType = (IEdmEntityType)Request.GetModel().FindType(pathContext.EdmType.FullTypeName());

                    IList<IEdmEntityObject> edmObject = new List<IEdmEntityObject>();
                    foreach (var boObjectInstance in iServiceTransactionResponse.BusinessObjects.ToList().Select(x => x.obj))
                    {
                        edmObject.Add(edmObjectMapper.MapBusinessObjectToEdmEntityObject(entityType, boObjectInstance));
                    }
                    if (edmObject != null && edmObject.Any())
                    {
                        var edmBoInstance = new EdmEntityObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(new EdmEntityTypeReference(entityType, false))), edmObject);
                        apiTelemetry.PushServerEvent(context, boName, HttpMethod.Post.ToString(), HttpStatusCode.OK, null, false);

                        Request.ODataProperties().TotalCount = (long)edmObject.Count;
                        // "{value:[]}" is the fallback text, so a serialization failure still
                        // parses below as an empty value array. Json.NET accepts the unquoted
                        // property name.
                        var resultcoll = "{value:[]}";
                        try
                        {
                            // The OData response is serialized in process to get the same entity
                            // JSON the formatter would write. Any failure is swallowed and the
                            // fallback is kept.
                            resultcoll = Request.CreateResponse(HttpStatusCode.OK, edmBoInstance).Content.ReadAsStringAsync().Result;
                        }
                        catch (Exception) { }
                        // Only the entities in the "value" array are kept. The OData envelope
                        // around them is dropped.
                        var result = ((Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(resultcoll))["value"].Children();

                        List<dynamic> retObj = new List<dynamic>();
                        // For each upserted object, every recordValue is stored as text and paired
                        // with that object's status and exceptionReason, so partial failures stay
                        // visible per record.
                        foreach (var boInstance in iServiceTransactionResponse.BusinessObjects)
                        {
                            var jObj = new JObject();
                            foreach (var val in boInstance.recordValues)
                            {
                                jObj[val.Name] = val.Value.ToString();
                            }
                            retObj.Add(new { record = jObj, status = boInstance.status, exceptionReason = boInstance.exceptionReason });
                        }

                        // The body has three members: Count, the number of formatted entities;
                        // result, the entities themselves; and retObj, the per-record status list.
                        // For two upserted records this is Count 2, two entities and two status
                        // entries.
                        HttpResponseMessage obj = new HttpResponseMessage(HttpStatusCode.OK)
                        {
                            Content = new JsonContent(
                            new
                            {
                                Count = result.Count(),
                                result,
                                retObj
                            })
                        };
                        return ResponseMessage(obj);
                    }
                }
            }
            catch (Exception e) when (e.Message == "PayloadValidation")
            {
                apiTelemetry.PushServerEvent(context, boName, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, true);
                _logger.LogError("APP-ODA-05412", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), e, "BusinessObjectController - Exception found at ExecuteUpsert");
                return new CustomExceptionHandler("ISM_4000", e.InnerException.Message).response;
            }
            catch (Exception e)
            {
                apiTelemetry.PushServerEvent(context, boName, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, true);
                _logger.LogError("APP-ODA-05412", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), e, "BusinessObjectController - Exception found at ExecuteUpsert");
                return new CustomExceptionHandler("ISM_4000", e.Message).response;
            }
            // As in ExecuteUpsert, a null response or no records ends in an empty 503.
            return ResponseMessage(new HttpResponseMessage() { StatusCode = HttpStatusCode.ServiceUnavailable });
        }

        /// <summary>
        /// Quick action execution in Quick action Name/ Business Object Name and action Id are needed to found Quick  action
        /// </summary> 
        /// <returns></returns>
        public IHttpActionResult ExecuteQuickAction()
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            var boName = (string)Request.Properties["ODataDataSource"];
  
            try
            {
                // This action does not check the object name or the session context before it
                // starts.
                var queryContent = Request.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(queryContent))
                    return new CustomExceptionHandler("ISM_4000").response;
                QuickActionRequestModel quickActionRequest = new QuickActionRequestModel();
                try
                {
                    // A body that fails to deserialize throws, and so does one that deserializes
                    // to null, because ActionId is then read from null. Both are answered with
                    // "Invalid request body".
                    quickActionRequest = JsonReadWrite.JsonSerializer.Instance.Deserialize<QuickActionRequestModel>(queryContent);
                    if (string.IsNullOrWhiteSpace(quickActionRequest.ActionId))
                    {
                        return new CustomExceptionHandler("ISM_4000", "Invalid Action Id").response;
                    }
                }
                catch (Exception)
                {
                    return new CustomExceptionHandler("ISM_4000", "Invalid request body").response;
                }

                // ActionParams must be present. An empty collection still passes this check.
                if (quickActionRequest.ActionParams == null)
                {
                    return new CustomExceptionHandler("ISM_4000", "Invalid action params").response;
                }

                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.OdataUpdateMethod, boName, 1);
                // ShouldSave, ActionId, ActionParams and PromptParams from the body are passed
                // unchanged to the executor.
                SaveAndActionResponse saveAndActionResponse = quickActionExecutor.ExecuteQuickAction(sessionContext, quickActionRequest.ShouldSave, quickActionRequest.ActionId, quickActionRequest.ActionParams, quickActionRequest.PromptParams);
                if (saveAndActionResponse != null)
                {
                    // A "prompt" status means required prompt values were missing. It is reported
                    // as BadRequest in telemetry and ISM_4000 to the client.
                    if (!string.IsNullOrWhiteSpace(saveAndActionResponse.status) && saveAndActionResponse.status == "prompt")
                    {
                        apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, true);
                        // One message is built per missing prompt field. FieldName "Reason" gives
                        // "Required Prompt Paramter 'Reason' is missing".
                        if (saveAndActionResponse.promptParams.Any())
                        {
                            var aa = new List<string>();
                            foreach (var item in saveAndActionResponse.promptParams)
                            {
                                aa.Add("Required Prompt Paramter '" + item.FieldName + "' is missing");
                            }
                            return new CustomExceptionHandler("ISM_4000", aa.ToArray()).response;
                        }
                        return new CustomExceptionHandler("ISM_4000", "Invalid/ Missing Prompt Parameters").response;
                    }
                    else if (saveAndActionResponse.status == "error")
                    {
                        apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Post.ToString(), HttpStatusCode.BadRequest, null, true);
                        // General error messages are returned first. Only when there are none are
                        // the object messages of the first validation error used.
                        if (saveAndActionResponse.errors.errorMessages != null && saveAndActionResponse.errors.errorMessages.Count > 0)
                        {
                            return new CustomExceptionHandler("ISM_4000", saveAndActionResponse.errors.errorMessages.ToArray()).response;
                        }
                        else if (saveAndActionResponse.errors.validationErrors != null && saveAndActionResponse.errors.validationErrors.Count > 0)
                        {
                            return new CustomExceptionHandler("ISM_4000", saveAndActionResponse.errors.validationErrors.FirstOrDefault().Value.objectMessages.ToArray()).response;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(saveAndActionResponse.status))
                    {
                        apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Post.ToString(), HttpStatusCode.OK, null, true);
                        var retVal = Request.CreateResponse(HttpStatusCode.OK);
                        return ResponseMessage(retVal);
                    }
                }
                // Reached for a null response, a blank status, or an "error" status with no
                // messages in either list.
                apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, true);
                return new CustomExceptionHandler("ISM_5000").response;
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05411", SubSystemID.ODATA_API, new LoggingContext(sessionContext.ApplicationID()), ex, "BusinessObjectController - Exception found at ExecuteQuickAction");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// This API is used to execute the saved Quick Action Search WITHOUT the pagnination,
        /// which returns the count of the records for a given action ID
        /// </summary>
        /// <returns>The count of the matching records</returns>
        [HttpGet]
        public IHttpActionResult ExecuteSavedSearch()
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            // The name conversion and the counter run before the try, so failures at this point
            // are not caught by this action.
            boName = boName.Replace("__", "#");
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.OdataApiRequest, boName, 1);
            try
            {
                
                // Query pairs are copied into a second case-insensitive dictionary. "actionid" and
                // "ACTIONID" both find ActionId.
                IDictionary<string, string> reqestParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in Request.GetQueryNameValuePairs()) reqestParams[pair.Key] = pair.Value;
                IDictionary<string, string> reqBody = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (reqestParams.Keys?.Count > 0)
                {
                    foreach (string key in reqestParams.Keys)
                    {
                        reqBody.Add(key, reqestParams[key]);
                    }
                }
                reqBody.TryGetValue("ActionId", out string actionId);
                if (string.IsNullOrWhiteSpace(actionId))
                {
                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                    return new CustomExceptionHandler("ISM_4000", "Action ID cannot be blank. Provide a valid Action ID and try again").response;
                }
                // ActionId must be in GUID format before any lookup is made.
                if (!Guid.TryParse(actionId, out _))
                {
                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                    return new CustomExceptionHandler("ISM_4000", "Invalid Action ID. Provide a valid Action ID and try again").response;
                }

                // The connection is opened only for the search metadata lookup and disposed before
                // the query runs. An ActionId with no saved search is reported as invalid.
                using (Connection conn = new Connection(sessionContext))
                {
                    var SearchMetadata = Readonly.Get<ISearchMetaData>(actionId, sessionContext, conn);
                    if (SearchMetadata == null)
                    {
                        apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                        return new CustomExceptionHandler("ISM_4000", "Invalid Action ID. Provide a valid Action ID and try again").response;
                    }
                }
                var path = Request.ODataProperties().Path;
                var entityType = path.EdmType;
                var edmModel = Request.GetModel();
                // AsElementType gives the element type on a collection path and the type itself
                // otherwise, so both route shapes resolve to the entity type.
                var itemType = (IEdmEntityType)edmModel.FindType(entityType.AsElementType().FullTypeName());
                var oDataQueryOptions = new ODataQueryOptions(new ODataQueryContext(edmModel, itemType, path), Request);
                var requiredFields = ((IEdmStructuredType)itemType).DeclaredProperties
                                    .Where(s => !s.Type.IsNullable && s.PropertyKind == EdmPropertyKind.Structural)
                                    .ToList();

                try
                {
                    var filter = oDataQueryOptions.Filter;
                    if (filter != null)
                    {
                        var query = filter.FilterClause;
                    }

                    // The $top cap is applied even though only a count is returned.
                    if (oDataQueryOptions.Top != null && oDataQueryOptions.Top.Value > ODataConstants.MAX_DATA_CAP)
                        return new CustomExceptionHandler("ISM_4000", String.Format("You cannot query more than {0} records", ODataConstants.MAX_DATA_CAP)).response;
                }
                catch (ODataException)
                {
                    return new CustomExceptionHandler("ISM_4000", "No such entry exists").response;
                }

                // The count comes from the saved search identified by actionId, combined with the
                // request's query options and the required fields.
                long totalCount = retrieveBoHelper.GetBusinessObjectListCount(sessionContext, boName, oDataQueryOptions, requiredFields, actionId);
                apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                // The body is the bare count number.
                var retVal = Request.CreateResponse(HttpStatusCode.OK, totalCount);
                return this.ResponseMessage(retVal);

            }
            catch (Exception e)
            {
                apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, true);
                _logger.LogError("APP-ODA-05412", SubSystemID.ODATA_API, new LoggingContext(sessionContext.ApplicationID()), e, "BusinessObjectController - Exception found at ExecuteSavedSearch");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// This API is used to execute and return the saved Quick Action Search results,
        /// for a given saved search name and action ID
        /// </summary>
        /// <param name="savedSearchName">Name of the saved search</param>
        /// <returns>An array of BusinessObjectInstance Records with all the fields requested</returns>
        [HttpGet]
        public IHttpActionResult ExecuteSavedSearch(string savedSearchName)
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            boName = boName.Replace("__", "#");
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.OdataApiRequest, boName, 1);
            try
            {
                IDictionary<string, string> reqestParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in Request.GetQueryNameValuePairs()) reqestParams[pair.Key] = pair.Value;
                IDictionary<string, string> reqBody = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (reqestParams.Keys?.Count > 0)
                {
                    foreach (string key in reqestParams.Keys)
                    {
                        reqBody.Add(key, reqestParams[key]);
                    }
                }
                reqBody.TryGetValue("ActionId", out string actionId);
                if (string.IsNullOrWhiteSpace(actionId))
                {
                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                    return new CustomExceptionHandler("ISM_4000", "Action ID cannot be blank. Provide a valid Action ID and try again").response;
                }

                if (!Guid.TryParse(actionId, out _))
                {
                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                    return new CustomExceptionHandler("ISM_4000", "Invalid Action ID. Provide a valid Action ID and try again").response;
                }



                using (Connection conn = new Connection(sessionContext))
                {
                    var SearchMetadata = Readonly.Get<ISearchMetaData>(actionId, sessionContext, conn);
                    if (SearchMetadata == null)
                    {
                        apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                        return new CustomExceptionHandler("ISM_4000", "Invalid Action ID. Provide a valid Action ID and try again").response;
                    }

                    // The URL-decoded name has its spaces turned into underscores, so
                    // "My%20Open%20Items" becomes "My_Open_Items".
                    savedSearchName = HttpUtility.UrlDecode(savedSearchName).Replace(" ", "_");
                    // The stored name is normalized the same way and compared ignoring case with
                    // the current culture, so a stored "My Open Items" matches. A stored name of
                    // null is rejected.
                    if (SearchMetadata.Name == null || !SearchMetadata.Name.Replace(" ", "_").Equals(savedSearchName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                        return new CustomExceptionHandler("ISM_4000", "Invalid Saved Search Name or Action ID is provided. Please provide a valid request criteria and try again.").response;
                    }
                }
                var path = Request.ODataProperties().Path;
                var entityType = path.EdmType;
                var edmModel = Request.GetModel();
                var itemType = (IEdmEntityType)edmModel.FindType(entityType.FullTypeName());

                var oDataQueryOptions = new ODataQueryOptions(new ODataQueryContext(edmModel, itemType, path), Request);
                var requiredFields = ((IEdmStructuredType)itemType).DeclaredProperties
                                    .Where(s => !s.Type.IsNullable && s.PropertyKind == EdmPropertyKind.Structural)
                                    .ToList();

                try
                {
                    var filter = oDataQueryOptions.Filter;
                    if (filter != null)
                    {
                        var query = filter.FilterClause;
                    }

                    if (oDataQueryOptions.Top != null && oDataQueryOptions.Top.Value > ODataConstants.MAX_DATA_CAP)
                        return new CustomExceptionHandler("ISM_4000", String.Format("You cannot query more than {0} records", ODataConstants.MAX_DATA_CAP)).response;
                }
                catch (ODataException)
                {
                    return new CustomExceptionHandler("ISM_4000", "No such entry exists").response;
                }

                long totalCount;
                // The saved search runs with the request's query options but without $search,
                // which is passed as null here.
                List<List<WebServiceBusinessObject>> searchObjectInstanceList = retrieveBoHelper.GetBusinessObjectList(sessionContext, boName, oDataQueryOptions, out totalCount, null, requiredFields, actionId);

                if (searchObjectInstanceList != null && searchObjectInstanceList.Any())
                {
                    var edmObject = edmObjectMapper.MapBusinessObjectsListToEdmEntityObjectList(itemType, searchObjectInstanceList);
                    var edmBoInstance = new EdmEntityObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(new EdmEntityTypeReference(itemType, false))), edmObject);

                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                    var retVal = Request.CreateResponse(HttpStatusCode.OK, edmBoInstance);
                    var response = ResponseMessage(retVal);
                    // As in the collection Get, the total is set after the response is built and
                    // is picked up when the feed is written.
                    Request.ODataProperties().TotalCount = totalCount;
                    return response;
                }
                else if (searchObjectInstanceList == null || !searchObjectInstanceList.Any())
                {
                    // An empty result is answered with ISM_2004 and no telemetry event.
                    if (sessionContext != null && !string.IsNullOrWhiteSpace(boName) && oDataQueryOptions != null)
                        return new CustomExceptionHandler("ISM_2004").response;
                }
            }
            catch (Exception e)
            {
                apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, true);
                _logger.LogError("APP-ODA-05412", SubSystemID.ODATA_API, new LoggingContext(sessionContext.ApplicationID()), e, "BusinessObjectController - Exception found at ExecuteSavedSearch");
                return new CustomExceptionHandler("ISM_5000").response;
            }
            // Reached only when the empty-result condition above does not hold. Telemetry records
            // BadRequest and the client gets ISM_4000.
            apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
            return new CustomExceptionHandler("ISM_4000").response;
        }

        /// <summary>
        /// Runs a saved search by ActionId with field values overridden from the JSON body, and
        /// returns one page of matching records. The counter uses the object name as received, and
        /// ActionId is checked only for presence, not for GUID format.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExecuteSavedSearchByDef()
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.OdataApiRequest, boName, 1);
            try
            {
                IDictionary<string, string> reqestParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in Request.GetQueryNameValuePairs()) reqestParams[pair.Key] = pair.Value;
                IDictionary<string, string> reqBody = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (reqestParams.Keys?.Count > 0)
                {
                    foreach (string key in reqestParams.Keys)
                    {
                        reqBody.Add(key, reqestParams[key]);
                    }
                }


                reqBody.TryGetValue("ActionId", out string actionId);
                if (string.IsNullOrWhiteSpace(actionId))
                {
                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
                    return new CustomExceptionHandler("ISM_4000", "Required Parameter 'ActionId'").response;
                }
                //Override search condition
                SearchDefinition overrideSearchDefinition = null;
                // With no body, this empty definition is passed to the list helper unchanged.
                var newSearchDefinition = new SearchDefinition();
                var body = Request.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrWhiteSpace(body))
                {
                    // Body keys name search conditions and their values become the new condition
                    // values. For {"Status":"Closed"}, the condition whose field is Status is
                    // given "Closed".
                    var request = JsonConvert.DeserializeObject<Dictionary<string, Object>>(body);
                    overrideSearchDefinition = global::HEAT.ObjectMatching.Controllers.SearchController.GetSearchDefinitionWithConditions(actionId, sessionContext);
                    if (overrideSearchDefinition == null)
                        return new CustomExceptionHandler("ISM_4000", "Unable to find search defination.").response;

                    // Overrides are applied to the result of Clone, not to the definition returned
                    // by the lookup.
                    newSearchDefinition = (SearchDefinition)overrideSearchDefinition.Clone();
                    foreach (var key in request.Keys)
                    {
                        // A key matches a condition by field name or display name, ignoring case
                        // through ToLower, and only the first match is changed. A key that matches
                        // no condition stops the request with ISM_4000.
                        var matchedCondition = newSearchDefinition.Conditions.Where(cond => cond.FieldName.ToLower() == key.ToLower() || cond.FieldDisplay.ToLower() == key.ToLower()).FirstOrDefault();
                        if (matchedCondition == null)
                            return new CustomExceptionHandler("ISM_4000", "Unable to find " + key + " in saved search condition.").response;
                        matchedCondition.FieldValue = request[key].ToString();
                    }
                }

                var path = Request.ODataProperties().Path;
                var entityType = path.EdmType;
                var edmModel = Request.GetModel();
                var itemType = (IEdmEntityType)edmModel.FindType(entityType.FullTypeName());

                var oDataQueryOptions = new ODataQueryOptions(new ODataQueryContext(edmModel, itemType, path), Request);
                var requiredFields = ((IEdmStructuredType)itemType).DeclaredProperties
                                    .Where(s => !s.Type.IsNullable && s.PropertyKind == EdmPropertyKind.Structural)
                                    .ToList();

                try
                {
                    var filter = oDataQueryOptions.Filter;
                    if (filter != null)
                    {
                        var query = filter.FilterClause;
                    }

                    if (oDataQueryOptions.Top != null && oDataQueryOptions.Top.Value > ODataConstants.MAX_DATA_CAP)
                        return new CustomExceptionHandler("ISM_4000", String.Format("You cannot query more than {0} records", ODataConstants.MAX_DATA_CAP)).response;
                }
                catch (ODataException)
                {
                    return new CustomExceptionHandler("ISM_4000", "No such entry exists").response;
                }

                long totalCount = 0;
                List<List<WebServiceBusinessObject>> searchObjectInstanceList = null;
                // Both the actionId and the possibly overridden definition go to the list helper,
                // together with the request's query options.
                searchObjectInstanceList = retrieveBoHelper.GetBusinessObjectList(sessionContext, boName, oDataQueryOptions, out totalCount, null, requiredFields, actionId, newSearchDefinition);

                if (searchObjectInstanceList != null && searchObjectInstanceList.Any())
                {
                    var edmObject = edmObjectMapper.MapBusinessObjectsListToEdmEntityObjectList(itemType, searchObjectInstanceList);

                    var edmBoInstance = new EdmEntityObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(new EdmEntityTypeReference(itemType, false))), edmObject);

                    apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                    var retVal = Request.CreateResponse(HttpStatusCode.OK, edmBoInstance);
                    var response = ResponseMessage(retVal);
                    Request.ODataProperties().TotalCount = totalCount;
                    return response;
                }
            }
            catch (Exception e)
            {
                apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, true);
                _logger.LogError("APP-ODA-05412", SubSystemID.ODATA_API, new LoggingContext(sessionContext.ApplicationID()), e, "BusinessObjectController - Exception found at ExecuteSavedSearch");
                return new CustomExceptionHandler("ISM_5000").response;
            }
            // An empty result falls through to this point: BadRequest telemetry and ISM_4000.
            apiTelemetry.PushServerEvent(sessionContext, boName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, true);
            return new CustomExceptionHandler("ISM_4000").response;
        }

        /// <summary>
        /// Create the specified links. In this case , create "other": reference cust_rel_1 for link Employee.RelObjectRecID1 to Customer.RecID
        /// </summary>
        /// <param name="key"> This is the Primary key of the source BO, Employee_RecID in the example.</param>
        /// <param name="RelatedKey"> This is the Primary key of the target BO, Customer_RecID in the example.</param>
        /// <param name="navigation">Navigation Property name. (Navigation : It should be the relationship object name as it is in MDM. In here "other": reference) To query the custom_rel_1 property, use ~/Customer?$expand=cust_rel_1($filter=StringField eq 'a').
        /// If querying the reverse direction, use ~/Employee?$expand=RelatedObjectReferences($filter=contains(Name,'r'))</param>
        /// <param name="childBoName">child Business Object Name</param>
        /// <param name="parentBoName">parent Business Object Name</param>
        [System.Web.Http.AcceptVerbs("POST")]
        public IHttpActionResult CreateSelectedNavigationRef(string key, string RelatedKey, string navigation, string childBoName, string parentBoName)
        {
            // This action neither validates the context or body nor counts the request before it
            // starts working.
            var queryContent = Request.Content.ReadAsStringAsync().Result;
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                var objects = JArrayCustomWrapper.Parse(queryContent, null);
                var objectCommandDataList = new List<ObjectCommandData>();
                for (int i = 0; i < objects.Count; i++)
                {
                    // One link command is prepared per array element. Each targets the parent
                    // record, whose key is upper-cased with its quotes trimmed, under the type
                    // "parent name plus #", and starts with RelatedKey as the related id.
                    ObjectCommandData objectCommandData = new ObjectCommandData()
                    {
                        LinkToExistent = new List<LinkEntry>()
                    };
                    objectCommandData.ObjectId = key.ToUpper().Trim('\'');
                    objectCommandData.ObjectType = parentBoName + "#";

                    objectCommandData.LinkToExistent.Add(new LinkEntry()
                   {
                       Action = "link",
                       RelationshipName = navigation,
                       RelatedObjectId = RelatedKey
                   });
                    objectCommandDataList.Add(objectCommandData);
                }

                int index1 = 0, iter;
                foreach (JObject root in objects.Children<JObject>())
                {
                    foreach (JProperty child in root.Properties())
                    {
                        // Each property value of the element overwrites the related id, so the
                        // last property wins. With [{"id":"A"},{"id":"B"}], two links are made, to
                        // A and to B. An element with no properties keeps RelatedKey.
                        objectCommandDataList[index1].LinkToExistent[0].RelatedObjectId = child.Value.ToString();
                    }
                    index1++;
                }

                iter = 0;
                for (int i = 0; i < objectCommandDataList.Count; i++)
                {
                    // Each link is sent as an update with the action "link". A null response makes
                    // the status check throw, and the request ends in ISM_5000.
                    var obtaTecIntegrationCreateBOResponse = updateBusinessObjectInstance.UpdateBusinessObject(context, context.SessionKey(), context.ApplicationID(), objectCommandDataList[i], "link");
                    if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Success")
                    {
                        iter++;
                    }
                }
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Post.ToString(), HttpStatusCode.OK, childBoName, false);
                // The response is always ISM_2000 with the number of successful links. Three
                // elements with two successes give "...Number of Links =2", and the failures are
                // not reported individually.
                return new CustomExceptionHandler("ISM_2000", "Sucessfully Created the link Number of Links =" + iter).response;
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
                _logger.LogError("APP-ODA-05413", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at CreateSelectedNavigationRef");
                return new CustomExceptionHandler("ISM_5000").response;
            }

        }

        /// <summary>
        /// Delete the specified links. In this case , create "other": reference cust_rel_1 for link Employee.RelObjectRecID1 to Customer.RecID
        /// </summary>
        /// <param name="key"> This is the Primary key of the source BO, Employee_RecID in the example.</param>
        /// <param name="RelatedKey"> This is the Primary key of the target BO, Customer_RecID in the example.</param>
        /// <param name="navigation">Navigation Property name. (Navigation : It should be the relationship object name as it is in MDM. In here "other": reference) To query the custom_rel_1 property, use ~/Customer?$expand=cust_rel_1($filter=StringField eq 'a').
        /// If querying the reverse direction, use ~/Employee?$expand=RelatedObjectReferences($filter=contains(Name,'r'))</param>
        /// <param name="childBoName">child Business Object Name</param>
        /// <param name="parentBoName">parent Business Object Name</param>
        [System.Web.Http.AcceptVerbs("DELETE")]
        public IHttpActionResult DeleteSelectedNavigationRef(string key, string RelatedKey, string navigation, string childBoName, string parentBoName)
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            var queryContent = Request.Content.ReadAsStringAsync().Result;
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                RollupTenantCounter.AddCount(context.ApplicationID(), TenantCounterObject.OdataDeleteMethod, boName, 1);

                ObjectCommandData objectCommandData = new ObjectCommandData()
                {
                    LinkToExistent = new List<LinkEntry>()
                };
                objectCommandData.ObjectId = key.ToUpper().Trim('\'');
                objectCommandData.ObjectType = parentBoName + "#";

                // A single "unlink" entry removes the link between the parent record and
                // RelatedKey through the named relationship.
                objectCommandData.LinkToExistent.Add(new LinkEntry()
                {
                    Action = "unlink",
                    RelationshipName = navigation,
                    RelatedObjectId = RelatedKey
                });
                var obtaTecIntegrationCreateBOResponse = updateBusinessObjectInstance.UpdateBusinessObject(context, context.SessionKey(), context.ApplicationID(), objectCommandData, "link");
                if (obtaTecIntegrationCreateBOResponse != null)
                {
                    // An "Error" response is reported as BadRequest. If it has no reason, control
                    // falls through to the final ISM_5000.
                    if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Error")
                    {
                        apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Delete.ToString(), HttpStatusCode.BadRequest, childBoName, false);
                        if (obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                        {
                            var reasons = obtaTecIntegrationCreateBOResponse.exceptionReason.Split('*');
                            if (obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                            {
                                return new CustomExceptionHandler("ISM_4000", reasons).response;

                            }
                        }
                    }
                    else if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Success")
                    {
                        // Success returns ISM_2000 without a telemetry event.
                        return new CustomExceptionHandler("ISM_2000", "Sucessfully Deleted the link").response;
                    }
                }

            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Delete.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
                _logger.LogError("APP-ODA-04902", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at DeleteSelectedNavigationRef");
                return new CustomExceptionHandler("ISM_5000").response;
            }
            // Reached for a null response, an Error without a reason, or any other status.
            apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Delete.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
            return new CustomExceptionHandler("ISM_5000").response;
        }


        /// <summary>
        /// Create the specified link.
        /// </summary>
        /// <param name="key"> This is the Primary key of the source BO, Employee_RecID in the example.</param>
        /// <param name="RelatedKey"> This is the Primary key of the target BO, Customer_RecID in the example.</param>
        /// <param name="navigation">Navigation Property name. (Navigation : It should be the relationship object name as it is in MDM. In here "other": reference) To query the custom_rel_1 property, use ~/Customer?$expand=cust_rel_1($filter=StringField eq 'a').
        /// If querying the reverse direction, use ~/Employee?$expand=RelatedObjectReferences($filter=contains(Name,'r'))</param>
        /// <param name="childBoName">child Business Object Name</param>
        /// <param name="parentBoName">parent Business Object Name</param>
        [System.Web.Http.AcceptVerbs("PUT", "PATCH")]
        public IHttpActionResult CreateSingleSelectedNavigation(string key, string RelatedKey, string navigation, string childBoName, string parentBoName)
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            var queryContent = Request.Content.ReadAsStringAsync().Result;
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                if (string.IsNullOrEmpty(boName))
                    return new CustomExceptionHandler("ISM_4000", "Invalid Business Object").response;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                ObjectCommandData objectCommandData = new ObjectCommandData()
                {
                    LinkToExistent = new List<LinkEntry>()
                };
                objectCommandData.ObjectId = key.ToUpper().Trim('\'');
                // "Change__Task" becomes "Change#Task", and a plain "Change" becomes "Change#" on
                // the next line.
                parentBoName = parentBoName.Replace("__", "#");
                objectCommandData.ObjectType = (parentBoName.Contains('#')) ? parentBoName : parentBoName + "#";

                objectCommandData.LinkToExistent.Add(new LinkEntry()
                {
                    Action = "link",
                    RelationshipName = navigation,
                    RelatedObjectId = RelatedKey
                });
                var obtaTecIntegrationCreateBOResponse = updateBusinessObjectInstance.UpdateBusinessObject(context, context.SessionKey(), context.ApplicationID(), objectCommandData, "link");
                if (obtaTecIntegrationCreateBOResponse != null)
                {
                    if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Error")
                    {
                        apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Put.ToString(), HttpStatusCode.BadRequest, childBoName, false);
                        if (obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                        {
                            var reasons = obtaTecIntegrationCreateBOResponse.exceptionReason.Split('*');
                            if (obtaTecIntegrationCreateBOResponse.exceptionReason != null)
                            {
                                return new CustomExceptionHandler("ISM_4000", reasons).response;

                            }
                        }
                    }
                    else if (obtaTecIntegrationCreateBOResponse.status != null &&
                        obtaTecIntegrationCreateBOResponse.status == "Success")
                    {
                        apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Put.ToString(), HttpStatusCode.OK, childBoName, false);
                        return new CustomExceptionHandler("ISM_2000", "Sucessfully Created the link").response;
                    }
                }

            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Put.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
                _logger.LogError("APP-ODA-04903", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at CreateSingleSelectedNavigation");
                return new CustomExceptionHandler("ISM_5000").response;
            }
            // Reached for a null response, an Error without a reason, or any other status, without
            // a telemetry event.
            return new CustomExceptionHandler("ISM_5000").response;


        }

        /// <summary>
        /// Returns the child record RelatedKey only when the relationship named by navigation
        /// actually links it to the parent record key. Otherwise it answers "Related Object Not
        /// Found".
        /// </summary>
        [System.Web.Http.AcceptVerbs("GET")]
        public IHttpActionResult GetSelectedNavigation(string key, string RelatedKey, string navigation, string childBoName, string parentBoName)
        {
            var boName = (string)Request.Properties["ODataDataSource"];
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            bool linkExists = false;
            try
            {
                if (string.IsNullOrEmpty(childBoName))
                    return new CustomExceptionHandler("ISM_4000", "Business object cannot be empty").response;

                if (string.IsNullOrWhiteSpace(RelatedKey.Trim('\'')))
                    return new CustomExceptionHandler("ISM_4000", "Key value cannot be empty").response;

                if (context == null)
                    return new CustomExceptionHandler("ISM_4001").response;

                boName = boName.Replace("__", "#");
                RollupTenantCounter.AddCount(context.ApplicationID(), TenantCounterObject.OdataApiRequest, boName, 1);


                var path = Request.ODataProperties().Path;
                var entityType = path.EdmType;
                var edmModel = Request.GetModel();
                // The child record is fetched by RelatedKey, upper-cased, with "RecId" as the
                // lookup field, and without query options.
                var boObjectInstance = retrieveBoHelper.GetBusinessObjectInstance(context, childBoName, RelatedKey.ToUpper(), null, "RecId");

                IDictionary<string, string> relatioLinkFieldName = UpdateBusinessObjectHelper.GetLinkFeildNameByRelationId(navigation, parentBoName, context);
                string FKName = "RecId";
                if (relatioLinkFieldName.Count > 0)
                {
                    foreach (var boF in relatioLinkFieldName)
                    {
                        switch (boF.Key)
                        {
                            case "FKField":
                                FKName = boF.Value.Replace("(other)", "");
                                break;
                        }
                    }
                    // In the forward direction, the child's FK column must equal key exactly as
                    // routed, compared as strings with case kept and quotes not trimmed. In the
                    // reverse direction, the parent, fetched by key as given, must hold RelatedKey
                    // in its FK column.
                    if (!UpdateBusinessObjectHelper.isRelationShipReverse(navigation, parentBoName, context))
                    {
                        linkExists = boObjectInstance != null && boObjectInstance.FieldValues.Any(field => field.Name == FKName && field.Value.ToString() == key);
                    }
                    else
                    {
                        var boObjectInstancet = retrieveBoHelper.GetBusinessObjectInstance(context, parentBoName, key, null, "RecId");
                        linkExists = boObjectInstancet != null && boObjectInstancet.FieldValues.Any(field => field.Name == FKName && field.Value.ToString() == RelatedKey);
                    }

                }
                else
                {
                    // Without link columns, the fusion link query's result list must contain
                    // RelatedKey exactly.
                    var TargetBOis = UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(context, navigation, parentBoName, key, UpdateBusinessObjectHelper.isRelationShipReverse(navigation, parentBoName, context));
                    linkExists = TargetBOis.Any(r => r == RelatedKey);
                }
                // A record is returned only when the link was confirmed and the child was found.
                // It is mapped with the entity type of the request path.
                if (edmModel != null && linkExists)
                {
                    var model = (IEdmEntityType)edmModel.FindType(entityType.FullTypeName());

                    if (boObjectInstance != null)
                    {
                        var edmObject = edmObjectMapper.MapBusinessObjectToEdmEntityObject(model, boObjectInstance);
                        var retVal = this.Request.CreateResponse(HttpStatusCode.OK, edmObject);
                        return this.ResponseMessage(retVal);
                    }
                }
                // This single message covers a missing link, a missing child record and a request
                // without a model.
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, childBoName, false);
                return new CustomExceptionHandler("ISM_4000", "Related Object Not Found").response;

            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, parentBoName, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, childBoName, false);
                _logger.LogError("APP-ODA-04901", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at GetSelectedNavigation");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }


        /// <summary>
        /// Forwards the body's RequestContent, the full request URI, the Authorization header text
        /// and the caller source to the draft helper, and returns the helper's JSON text as the
        /// response body.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> DraftUnifiedBusinessObject() 
        {
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // The body is read as a BusinessObjectRequest before the try, so a failure here is not
            // logged by this action.
            var request = await Request.Content.ReadAsAsync<BusinessObjectRequest>();
            string requestSource = request.CallerSource;

            try
            {
                // A request without an Authorization header makes ToString throw here, and the
                // request ends in ISM_5000.
                var result = await draftMultipleBusinessObjectHelper.FormMultipleBusinessObject(new BusinessObjectRequest()
                {
                    RequestContent = request.RequestContent,
                    RequestEndpoint = Request.RequestUri.ToString(),
                    RequestAuthHeader = Request.Headers.Authorization.ToString(),
                    CallerSource = requestSource
                });
                if (result != null)
                {
                    apiTelemetry.PushServerEvent(context, requestSource, HttpMethod.Post.ToString(), HttpStatusCode.Created, null, false);                   
                    var retVal = Request.CreateResponse(HttpStatusCode.OK);
                    // The helper's string is sent as UTF-8 JSON with status 200, while telemetry
                    // records Created.
                    retVal.Content = new System.Net.Http.StringContent(result, Encoding.UTF8, "application/json");
                    return this.ResponseMessage(retVal);
                }
                else
                {
                    apiTelemetry.PushServerEvent(context, requestSource, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                    return new CustomExceptionHandler("ISM_5000").response;
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(context, requestSource, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                // Exceptions are logged with the same code and text that Post uses, so the two are
                // told apart only by the logged exception.
                _logger.LogError("APP-ODA-05403", SubSystemID.ODATA_API, new LoggingContext(context.ApplicationID()), ex, "BusinessObjectController - Exception found at Post Endpoint");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }
    }
}
