/*
 * Exposes REST endpoints that list a business object's forms, return a form's metadata definition,
 * return allowed values for a validated field and validate submitted business object data. Each
 * action reads the session context from the request properties and checks the business object name
 * with the shared IFormMetaDataHelper. It then parses the JSON body where there is one, passes the
 * work to the helper and writes the helper's result to a 200 response as JSON. A null result or a
 * thrown exception becomes a CustomExceptionHandler response carrying an ISM code. Form
 * definitions are cached per application ID unless the caller asks for initialization.
 */
using Autofac;
using DataLayer;
using DataLayer.Security;
using HEAT.BusinessModels;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.ConnectionPoolManager;
using HEAT.Cache.Exceptions;
using HEAT.DataCache;
using Newtonsoft.Json;
using SaaS.WebUI.RestAPI.BusinessLogic;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.RateLimit;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using JalleVan.WebUI.RestAPI.RateLimit;
using Authorization = global::DataLayer.Security.Authorization;

namespace SaaS.WebUI.RestAPI.Controllers
{
    /// <summary>
    /// Class to fetch form metadata and Validate business object data and fetch validation values
    /// </summary>
    [ValidationFilter]
    public class FormMetaDataController : ApiController
    {
        /// <summary>
        /// Field Autofac container 
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();

        /// <summary>
        /// IMetaDataHelper interface reference
        /// </summary>
        public IFormMetaDataHelper _metadatahelper = container.Resolve<IFormMetaDataHelper>();
        /// <summary>
        /// Holds one object per application ID, added on demand in GetFormDefinition; being static,
        /// it is shared by every controller instance and request.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Get the list of forms of the Business Object for Admin Tool 
        /// </summary>
        /// <param name="businessObject">businessobject type</param>
        /// <returns>IHttpActionResult</returns>
        /// <example>
        ///   businessObject="problems"
        /// </example>
        [HttpGet]
        [Route("api/rest/FormMetaData/GetFormsList/{businessObject}")]
        public IHttpActionResult GetFormsList(string businessObject)
        {
            // The Request.Properties indexer throws if no session context was stored under this
            // key, and this happens outside the try block, so that case never becomes an ISM_5000
            // response.
            ISessionContext sessionObject = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // The admin check runs before the name check, so a caller without admin rights gets
            // ISM_4001 even for an invalid business object name.
            if (!Authorization.CanRunAdminTool(sessionObject))
            {
                // handle access denied
                return new CustomExceptionHandler("ISM_4001", new string[] { "Access Denied - You do not have administrative privileges." }).response;
            }
            // Names are checked in their plural form, e.g. "problems" rather than "problem", as
            // the error text tells the caller.
            if (!_metadatahelper.ValidateBusinessObject(businessObject))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid business object name specified. Make sure to append 's' at the end of businessobject name." }).response;
            }
            // Only the helper call and serialization are guarded; the permission and name checks
            // above return their own codes before reaching it.
            try
            {
                List<FormDetail> formDetails = _metadatahelper.GetFormDetails(businessObject, sessionObject);
                // Only null counts as failure; an empty list is serialized as [] and returned with
                // status 200.
                if (formDetails == null)
                {
                    return new CustomExceptionHandler("ISM_4004", new string[] { "Unable to fetch the forms for Businessobject " + businessObject }).response;
                }
                // Serializing with Json.NET and setting the content type explicitly makes the body
                // JSON whatever the request's Accept header asks for.
                String response = JsonConvert.SerializeObject(formDetails);
                var responseMsg = Request.CreateResponse(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(response, Encoding.UTF8, "application/json");
                return ResponseMessage(responseMsg);
            }
            catch (Exception ex)
            {
                // The exception message is appended to the text sent back to the caller.
                return new CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while finding businessobject forms : Exception - " + ex.Message + " " }).response;

            }
        }

        /// <summary>
        /// Get Form Defination for requested formname
        /// calls GetFormMetaDataDefinition in MetaDataHelper class
        /// </summary>
        /// <param name="businessobject">businessobject type</param>
        /// <returns>Http response</returns>
        /// <example>
        ///  businessObject="problems", 
        ///   BodyPayload :{
        ///         "formname": "problem:management:main"
        ///}
        /// </example>
        [HttpPost]
        [Route("api/rest/FormMetaData/GetFormDefination/{businessObject}")]
        public IHttpActionResult GetFormDefinition(string businessobject)
        {
            ISessionContext sessionObject = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // Blocks on the async read, and the body is read before the name is checked, so it is
            // consumed even when the request is then rejected.
            string payLoad = Request.Content.ReadAsStringAsync().Result;
            if (!_metadatahelper.ValidateBusinessObject(businessobject))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid business object name specified. Make sure to append 's' at the end of businessobject name." }).response;
            }
            if (string.IsNullOrEmpty(payLoad))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Payload to fetch form-metadata." }).response;
            }
            // Runs outside the try block, so a body that is not valid JSON surfaces as an
            // exception from this action rather than an ISM_5000 response.
            var payLoadInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(payLoad);
            // The default dictionary comparer is case-sensitive, so the key must be exactly
            // "formname".
            if (!payLoadInfo.ContainsKey("formname"))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Payload to fetch form-metadata." }).response;
            }
            // Json.NET yields a string only for a JSON string value; a number or object here makes
            // the cast throw.
            string formname = (string)payLoadInfo["formname"];
            bool IsRequiredInitialize = false;
            if (payLoadInfo.ContainsKey("needInitialize"))
            {
                // Works for JSON true or false, which deserialize to bool; a quoted "true" would
                // make the cast throw.
                IsRequiredInitialize = (bool)payLoadInfo["needInitialize"];
            }
            // The Culture header is optional; only its first value is used, and a blank value
            // leaves the session language unchanged.
            if (Request.Headers.TryGetValues("Culture", out var cultureInfo))
            {
                var culture = cultureInfo.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(culture))
                {
                    ((SessionContext)sessionObject).SetLanguage(culture);
                }
            }
           
            try
            {
                FormMetaDataDefinition responsedata = null;
                // When initialization is requested the cache is neither read nor written, so every
                // such request builds the definition through the helper.
                if (IsRequiredInitialize)
                {
                    responsedata = _metadatahelper.GetFormMetaDataDefinition(businessobject, formname, sessionObject, IsRequiredInitialize);
                }
                else
                {
                    // Keyed by item type, application ID and "formmeta" plus the lowercased form
                    // name, so "Problem:Management:Main" and "problem:management:main" share one
                    // entry per tenant.
                    var cacheKey = new HeatCacheKey(HeatCacheItemType.FormMetaData, sessionObject.ApplicationID(), new[] { "formmeta" + formname.ToLower() });

                    // The factory runs only when this application ID has no entry yet; later calls
                    // return the existing object.
                    tenantSyncObject.GetOrAdd(sessionObject.ApplicationID(), k => new object());

                    // A cache miss gives null, which sends control to the helper below.
                    var f = (FormMetaDataDefinition)HeatCacheController.Cache.GetValue<FormMetaDataDefinition>(cacheKey);
                    if (f == null)
                    {
                        responsedata = _metadatahelper.GetFormMetaDataDefinition(businessobject, formname, sessionObject, IsRequiredInitialize);
                        // Stores the freshly built definition with the default cache configuration
                        // so later requests for the same tenant and form can be served from the
                        // cache.
                        HeatCacheController.Cache.Insert(cacheKey, responsedata, new DefaultCacheConfiguration());
                    }
                    else
                    {
                        responsedata = f;
                    }
                }

                // Covers both the initialize path and the cached path, since either can leave the
                // definition null.
                if (responsedata == null)
                {
                    return new CustomExceptionHandler("ISM_4004", new string[] { "Unable to fetch the form metadata for Businessobject form " + formname }).response;
                }
                String response = JsonConvert.SerializeObject(responsedata);
                var responseMsg = Request.CreateResponse(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(response, Encoding.UTF8, "application/json");

                return ResponseMessage(responseMsg);
            }
            catch (Exception ex)
            {
                // The form name and the exception message are both included in the text sent back.
                return new CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while fetching form-meta for " + formname + " : Exception - " + ex.Message + " " }).response;
            }
        }
        /// <summary>
        /// Get Validation values for validated field 
        /// </summary>
        /// <param name="businessobject">businessobject type</param>
        /// <returns>Http response</returns>
        /// <example>
        ///  businessObject="problems", 
        ///   BodyPayload :{
        ///         "actualfield": "category",
        ///         "dependent":{
        ///                        service =1234
        ///         }
        ///}
        /// </example>
        [HttpPost]
        [Route("api/rest/FormMetaData/GetValidatedFieldValues/{businessObject}")]
        public IHttpActionResult GetValidatedFieldValues(string businessobject)
        {
            ISessionContext sessionObject = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // Blocks on the async read of the body before the business object name is validated.
            string payLoad = Request.Content.ReadAsStringAsync().Result;
            if (!_metadatahelper.ValidateBusinessObject(businessobject))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid business object name specified. Make sure to append 's' at the end of businessobject name." }).response;
            }
            if (string.IsNullOrEmpty(payLoad))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Payload to fetch values for validated field." }).response;
            }
            // Runs outside the try block; whether the parsed model is complete enough is decided
            // by CheckValidationPayload.
            var validationListRequestModel = JsonConvert.DeserializeObject<ValidationListRequestModel>(payLoad);
            if (!validationListRequestModel.CheckValidationPayload())
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Payload to fetch values for validated field." }).response;
            }
            try
            {
                string field = validationListRequestModel.actualfield;
                IDictionary<string, object> dependentfields = validationListRequestModel.dependent;
                // The helper takes a list of fields; only the one requested field is passed,
                // together with the dependent field values from the payload.
                IDictionary<string, List<ValidatedValues>> validatedFields = _metadatahelper.GetValidationListValues(new List<string> { field }, dependentfields, businessobject, sessionObject);
                // Null from the helper is reported as ISM_4004 naming the requested field.
                if (validatedFields == null)
                {
                    return new CustomExceptionHandler("ISM_4004", new string[] { "Unable to fetch Validation values for " + field }).response;
                }
                String response = JsonConvert.SerializeObject(validatedFields);
                var responseMsg = Request.CreateResponse(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(response, Encoding.UTF8, "application/json");

                return ResponseMessage(responseMsg);
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while fetching validation values : Exception - " + ex.Message + " " }).response;
            }
        }

        /// <summary>
        ///  Validate the Business Object data 
        /// </summary>
        /// <param name="businessobject">businessobject type</param>
        /// <returns>Http response</returns>
        /// <example>
        /// businessObject="problems", 
        ///   BodyPayload :{
        ///         "severity":"High Impact",
        ///       "sla":"Problem Management SLA",
        ///       "category":"General Data Issues",
        ///       "subcategory":"System Issue",
        ///       "type":"Access Request",
        ///       "item":"Catalog Order Error",
        ///       "service":"Email",
        ///       "workflowstatus":"Resolved",
        ///       "ownerteam":"API Web Portal",
        ///       "description":"Consultation for Problem",
        ///       "number":"PRB1000001"
        ///}
        /// </example>
        [HttpPost]
        [Route("api/rest/FormMetaData/ValidateBusinessObject/{businessObject}")]
        public IHttpActionResult ValidateBusinessObject(string businessobject)
        {
            ISessionContext sessionObject = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // Blocks on the async read of the body before the business object name is validated.
            string payLoad = Request.Content.ReadAsStringAsync().Result;
            if (!_metadatahelper.ValidateBusinessObject(businessobject))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid business object name specified. Make sure to append 's' at the end of businessobject name." }).response;
            }
            if (string.IsNullOrEmpty(payLoad))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Payload to validate businessobject." }).response;
            }

            try
            {
                // Unlike GetFormDefinition, parsing happens inside the try block, so malformed
                // JSON yields an ISM_5000 response.
                var boData = JsonConvert.DeserializeObject<Dictionary<string, object>>(payLoad);
                // Passing null as the operation is what separates this action from
                // ValidateBusinessObjectV2, which passes the route's operation segment.
                FormValidationResponse formValidationResponse = _metadatahelper.ValidateBusinessObjectData(businessobject, boData, sessionObject, null);
                // A null result is reported with ISM_4000 here, not the ISM_4004 used by the fetch
                // actions.
                if (formValidationResponse == null)
                {
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Unable to Validate businessobject  " + businessobject }).response;
                }
                var responsedata = JsonConvert.SerializeObject(formValidationResponse);

                var responseMsg = Request.CreateResponse(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(responsedata, Encoding.UTF8, "application/json");
                return ResponseMessage(responseMsg);
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while validating Businessobject " + businessobject + " : Exception - " + ex.Message + " " }).response;

            }
        }

        /// <summary>
        /// Validate business object data for an operation
        /// </summary>
        /// <param name="businessobject">businessobject type</param>
        /// <param name="operation">operation the data is validated for</param>
        /// <returns>Http response</returns>
        [HttpPost]
        [Route("api/rest/FormMetaData/ValidateBusinessObject/{businessObject}/{operation}")]
        public IHttpActionResult ValidateBusinessObjectV2(string businessobject, string operation)
        {
            // Follows the same steps as ValidateBusinessObject; the extra route segment lets this
            // route be told apart from the one-segment route.
            ISessionContext sessionObject = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            string payLoad = Request.Content.ReadAsStringAsync().Result;
            if (!_metadatahelper.ValidateBusinessObject(businessobject))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid business object name specified. Make sure to append 's' at the end of businessobject name." }).response;
            }
            if (string.IsNullOrEmpty(payLoad))
            {
                return new CustomExceptionHandler("ISM_4000", new string[] { "Invalid Payload to validate businessobject." }).response;
            }

            try
            {
                var boData = JsonConvert.DeserializeObject<Dictionary<string, object>>(payLoad);
                // The operation string from the route is passed to the helper as given, with no
                // check of its value here.
                FormValidationResponse formValidationResponse = _metadatahelper.ValidateBusinessObjectData(businessobject, boData, sessionObject, operation);
                if (formValidationResponse == null)
                {
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Unable to Validate businessobject  " + businessobject }).response;
                }
                var responsedata = JsonConvert.SerializeObject(formValidationResponse);

                var responseMsg = Request.CreateResponse(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(responsedata, Encoding.UTF8, "application/json");
                return ResponseMessage(responseMsg);
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while validating Businessobject " + businessobject + " : Exception - " + ex.Message + " " }).response;

            }
        }


    }
}
