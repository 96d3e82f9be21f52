/*
 * Serves two Web API endpoints for the enhanced search feature's recent-search list: one reads the
 * list and one records a new query. Both are scoped by the session's application ID and current
 * role. Each action takes the session context from the request properties and checks
 * SearchAPI.IsEnabled for the application. A disabled feature becomes a thrown exception, so the
 * disabled case and any real failure share one catch. That catch logs under a code specific to the
 * action and answers with the ISM_5000 error response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using DataLayer;
using Newtonsoft.Json;
using SaaS.Shared.Constants;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.RateLimit;
using ServiceManager.ElasticSearch;
using ServiceManager.Logging;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [ValidationFilter]
    public class EnhancedSearchController : ApiController
    {
        [HttpGet]
        [Route("api/rest/EnhancedSearch/GetRecentSearches")]
        public IHttpActionResult EnhancedSearchRecentSearchResults()
        {
            // Read before the try block so the catch can still use the application ID for its
            // logging context.
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (SearchAPI.IsEnabled(sessionContext.ApplicationID()))
                {
                    List<ElasticSearchRecentItem> recentItems = SearchAPI.GetRecentResults(sessionContext, sessionContext.ApplicationID(), sessionContext.CurrentRole());
                    var response = Request.CreateResponse(HttpStatusCode.OK, recentItems);
                    return ResponseMessage(response);
                }
                else
                {
                    // Throwing here sends the disabled case through the catch below, so it is
                    // logged and the caller gets the same ISM_5000 response as for any other
                    // failure.
                    throw new Exception("EnhancedSearch is disabled");
                }
            }
            catch (Exception e)
            {
                new LogAccess().LogError("APP-ODA-05414", SubSystemIds.ClientPortalRestapi,
                    new LoggingContext(sessionContext.ApplicationID()), e, "EnhancedSearchController - Exception found at EnhancedSearchRecentSearchResults");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        [HttpPost]
        [Route("api/rest/EnhancedSearch/UpdateRecentSearches")]
        public IHttpActionResult EnhancedSearchUpdateRecentResults()
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                if (SearchAPI.IsEnabled(sessionContext.ApplicationID()))
                {

                    // The body is read synchronously as a JSON object. A body without a "query"
                    // key is accepted and still answered with 200 OK, but nothing is updated.
                    Dictionary<string, object> requestBody = JsonConvert.DeserializeObject<Dictionary<string, object>>(Request.Content.ReadAsStringAsync().Result);
                    if (requestBody.ContainsKey("query"))
                    {
                        SearchAPI.UpdateRecentResults((string)requestBody["query"], sessionContext, sessionContext.ApplicationID(), sessionContext.CurrentRole());
                    }
                    var response = Request.CreateResponse(HttpStatusCode.OK);
                    return ResponseMessage(response);
                }
                else
                {
                    throw new Exception("EnhancedSearch is disabled");
                }
            }
            catch (Exception e)
            {
                new LogAccess().LogError("APP-ODA-05415", SubSystemIds.ClientPortalRestapi,
                    new LoggingContext(sessionContext.ApplicationID()), e, "EnhancedSearchController - Exception found at EnhancedSearchUpdateRecentResults");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }
    }
}
