/*
 * Two POST actions run full-text searches for the current tenant session. Each checks the
 * SearchRequestModel, hands the search to a new FullTextSearchHelper and returns its result with
 * status 200. A failed check returns an ISM_4000 response from CustomExceptionHandler. Any
 * exception is logged against the session's application ID and becomes a generic ISM_5000
 * response, so callers never see exception details.
 */
using SaaS.WebUI.RestAPI.Filters;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Odata.Infrastructure;
using SaaS.WebUI.RestAPI.RateLimit;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using static HEAT.ObjectMatching.Controllers.ObjectMatchingController;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers
{
    /// <summary>
    /// This controller contains all the APIs related to full text search
    /// </summary>
    [ValidationFilter]
    public class SearchController : ApiController
    {
        /// <summary>
        /// This action checks only Text and the upper bound of Top. A null ObjectType, or a Top of
        /// zero or less, is passed on to the helper unchanged.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExecuteFullTextSearch(SearchRequestModel searchRequestModel)
        {
            // The session context is read before the try block so the catch can use it for
            // logging, so the request must already carry it under ContextConst.SessionContext.
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (searchRequestModel == null || string.IsNullOrWhiteSpace(searchRequestModel.Text))
                {
                    // A null model or blank Text is rejected before any helper runs.
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Search parameters cannot be empty" }).response;
                }
                else if (searchRequestModel.Top > ODataConstants.MAX_DATA_CAP)
                {
                    // Only values strictly above MAX_DATA_CAP are rejected, so a Top equal to the
                    // cap passes.
                    return new CustomExceptionHandler("ISM_4000",
                        new string[] { $"You cannot query more than {ODataConstants.MAX_DATA_CAP} records" }).response;
                }

                // The model's fields are passed positionally as text, skip, top and object type.
                var searchObjectsResult = new FullTextSearchHelper().Search(sessionContext, searchRequestModel.Text, searchRequestModel.Skip,
                    searchRequestModel.Top, searchRequestModel.ObjectType);

                var response = Request.CreateResponse(HttpStatusCode.OK, searchObjectsResult);
                return ResponseMessage(response);
            }
            catch (Exception exception)
            {
                LogAccess logAccess = new LogAccess();
                logAccess.LogError("APP-ODA-05250", SubSystemID.ODATA_SERVICE, new LoggingContext(sessionContext.ApplicationID()), exception, "SearchController - Exception found at ExecuteFullTextSearch");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// This stricter variant also requires ObjectType and a positive Top, so the accepted range
        /// of Top is 1 to MAX_DATA_CAP.
        /// </summary>
        [HttpPost]
        [Route("api/rest/search/fulltext")]
        public IHttpActionResult ExecuteFullTextSearchOnBusinessObject(SearchRequestModel requestModel)
        {
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (requestModel == null || string.IsNullOrWhiteSpace(requestModel.Text) || string.IsNullOrWhiteSpace(requestModel.ObjectType))
                {
                    return new CustomExceptionHandler("ISM_4000", new string[] { "Search parameters cannot be empty" }).response;
                }
                else if (requestModel.Top > ODataConstants.MAX_DATA_CAP)
                {
                    return new CustomExceptionHandler("ISM_4000",
                        new string[] { $"You cannot query more than {ODataConstants.MAX_DATA_CAP} records" }).response;
                }
                else if (requestModel.Top <= 0)
                {
                    return new CustomExceptionHandler("ISM_4000",
                        new string[] { $"Top cannot be 0 or lesser" }).response;
                }

                // The autocomplete helper takes ObjectType before Text, the reverse of Search.
                // Skip is passed by name after the literal true.
                var autocompleteData = new FullTextSearchHelper().GetAutocompleteResultData(sessionContext, requestModel.ObjectType, requestModel.Text,
                    requestModel.Top, true, skip: requestModel.Skip);

                var response = Request.CreateResponse(HttpStatusCode.OK, autocompleteData);
                return ResponseMessage(response);
            }
            catch (Exception exception)
            {
                LogAccess logAccess = new LogAccess();
                logAccess.LogError("APP-ODA-05251", SubSystemID.ODATA_SERVICE, new LoggingContext(sessionContext.ApplicationID()), exception, "SearchController - Exception found at ExecuteFullTextSearchOnBusinessObject");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }
    }
}
