/*
 * Two GET endpoints return validation list metadata, either for all business objects or for one.
 * Both first require admin-tool rights and return ISM_4001 without them. A null helper result
 * becomes ISM_4004. Otherwise the result is serialized with Json.NET and written as UTF-8
 * application/json content. Exceptions from the helper become ISM_5000 responses that include the
 * exception message, and this controller writes no log entries.
 */
using Autofac;
using DataLayer.Expressions;
using DataLayer.MetaData.Derived;
using DataLayer.Security;
using Newtonsoft.Json;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Filters;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.RateLimit;
using ServiceManager.Logging;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Filters;
using JalleVan.WebUI.RestAPI.RateLimit;
using Authorization = global::DataLayer.Security.Authorization;

namespace SaaS.WebUI.RestAPI.Controllers
{
    /// <summary>
    /// meta data controller to fetch validation list
    /// </summary>
    [ValidationFilter]
    public class ValidationListMetaDataController : ApiController
    {
        /// <summary>
        /// Each instance resolves its own helpers through these initializers from the static
        /// container.
        /// </summary>
        IValidationListMetaDataHelper _metadatahelper = container.Resolve<IValidationListMetaDataHelper>();
        IFormMetaDataHelper _helper = container.Resolve<IFormMetaDataHelper>();

        private static IContainer container = IoCBuilder.GetContainer();

        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();
        #region GetValidationListByBusinessObject

        [HttpGet]
        [Route("api/rest/ValidationListMetadata/GetAllValidationList")]
        public IHttpActionResult GetAllValidationList()
        {
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];
            // The authorization check runs outside the try block, so an exception it throws is not
            // turned into ISM_5000 here.
            if (!Authorization.CanRunAdminTool(sessionContext))
            {
                return new Handlers.CustomExceptionHandler("ISM_4001", new string[] { "Access Denied - You do not have administrative privileges." }).response;
            }
            else
            {
                try
                {
                    // The result is serialized again below. If the helper returns a string, it is
                    // sent as a quoted JSON string literal: a,b is sent as "a,b" with escaped
                    // quotes.
                    var csvString = _metadatahelper.GetAllValidationList(sessionContext);
                    if (csvString == null)
                    {
                        return new Handlers.CustomExceptionHandler("ISM_4004", new string[] { "Unable to fetch the Validation Lists" }).response;
                    }
                    else
                    {
                        var jsonResults = JsonConvert.SerializeObject(csvString);
                        HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);
                        // Setting the content directly skips content negotiation, so the response
                        // is always JSON whatever the Accept header says.
                        response.Content = new StringContent(jsonResults, Encoding.UTF8, "application/json");
                        return ResponseMessage(response);
                    }
                }
                catch (Exception ex)
                {
                    return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while finding validationLists : Exception - " + ex.Message + " " }).response;
                }
            }
        }

        [HttpGet]
        [Route("api/rest/ValidationListMetadata/GetValidationList/{businessObject}")]
        public IHttpActionResult GetValidationList(string businessObject)
        {
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];
            if (!Authorization.CanRunAdminTool(sessionContext))
            {
                return new Handlers.CustomExceptionHandler("ISM_4001", new string[] { "Access Denied - You do not have administrative privileges." }).response;
            }
            else if (!this._helper.ValidateBusinessObject(businessObject))
            {
                // The business object name is checked by the form metadata helper before any
                // validation lists are fetched.
                return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "Invalid business object name specified. Make sure to append 's' at the end of businessobject name." }).response;
            }
            else
            {
                try
                {
                    // This helper takes the business object name first and the session context
                    // second.
                    var json = _metadatahelper.GetValidationList(businessObject, sessionContext);
                    if (json == null)
                    {
                        // The not-found message includes the requested business object name.
                        return new Handlers.CustomExceptionHandler("ISM_4004",
                            new string[] { "Unable to fetch the Validation Lists for Businessobject " + businessObject }).response;

                    }
                    else
                    {
                        var jsonResults = JsonConvert.SerializeObject(json);
                        HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);
                        response.Content = new StringContent(jsonResults, Encoding.UTF8, "application/json");
                        return ResponseMessage(response);
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is included in the response, just as in
                    // GetAllValidationList.
                    return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while finding businessobject validationLists : Exception - " + ex.Message + " " }).response;
                }
            }
        }
        #endregion
    }
}
