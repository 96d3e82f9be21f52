/*
 * Serves self-service dashboard reads and saves on POST routes under
 * api/rest/SelfServiceDashboard. Each action calls Initialize, which builds a new helper from this
 * request's session context, hands its argument to that helper and serialises the result with
 * Json.NET into a UTF-8 application/json body with status 200. A null result, or an empty string
 * from a save, becomes an ISM_4004 response, and any exception becomes ISM_5000 with the
 * exception's message.
 */
using Newtonsoft.Json;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using DataLayer;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using SaaS.WebUI.ChangeLoggerHelper;

namespace SaaS.WebUI.RestAPI.Controllers 
{
    public class SelfServiceDashboardController : ApiController
    {
        /// <summary>
        /// Null on a new controller and set only by Initialize, so every action calls Initialize
        /// before using it.
        /// </summary>
        private ISelfServiceDashboardHelper _selfServiceDashboardHelper;

        private void Initialize()
        {
            // The session context is cast to ISessionContextEx; if it is of another type the cast
            // throws, which the calling action's catch reports.
            var sessionContext = (ISessionContextEx)Request.Properties[ContextConst.SessionContext];
            var connection = new Connection(sessionContext);
            _selfServiceDashboardHelper = new SelfServiceDashboardHelper(sessionContext, connection, new ChangeLoggerWrapper());
        }

        /// <summary>
        /// GetSelfServiceDashboard().
        /// </summary>
        [HttpPost]
        [Route("api/rest/SelfServiceDashboard/GetSelfServiceDashboard/{version}")]
        public IHttpActionResult GetSelfServiceDashboard(string version)
        {
            try
            {
                Initialize();
                // version comes straight from the route segment and is passed to the helper
                // unchanged.
                List<SelfServiceDashboard> selfServiceDashboards = _selfServiceDashboardHelper.GetSelfServiceDashboard(version);

                if (selfServiceDashboards != null)
                {
                    // The result is serialised by hand and set as the content, so the body is
                    // always JSON whatever the Accept header asks for.
                    String selfServiceDashboardResult = JsonConvert.SerializeObject(selfServiceDashboards);

                    HttpResponseMessage response = Request.CreateResponse(System.Net.HttpStatusCode.OK);
                    response.Content = new StringContent(selfServiceDashboardResult, Encoding.UTF8, "application/json");
                    return this.ResponseMessage(response);
                }
                return new Handlers.CustomExceptionHandler("ISM_4004", new string[] { "Unable to perform operation" }).response;
            }
            catch (Exception e)
            {
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong: Exception - " + e.Message + " " }).response;
            }
        }

        /// <summary>
        /// GetSelfServiceDashboardConfig().
        /// </summary>
        [HttpPost]
        [Route("api/rest/SelfServiceDashboard/GetSelfServiceDashboardConfig/{recId}")]
        public IHttpActionResult GetSelfServiceDashboardConfig(string recId)
        {
            try
            {
                Initialize();
                // recId comes from the route; a record the helper cannot find comes back null and
                // is answered with ISM_4004.
                SelfServiceDashboard selfServiceDashboard = _selfServiceDashboardHelper.GetSelfServiceDashboardConfigRecId(recId);

                if (selfServiceDashboard != null)
                {
                    String selfServiceDashboardResult = JsonConvert.SerializeObject(selfServiceDashboard);

                    HttpResponseMessage response = Request.CreateResponse(System.Net.HttpStatusCode.OK);
                    response.Content = new StringContent(selfServiceDashboardResult, Encoding.UTF8, "application/json");
                    return this.ResponseMessage(response);
                }
                return new Handlers.CustomExceptionHandler("ISM_4004", new string[] { "Unable to perform operation" }).response;
            }
            catch (Exception e)
            {
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong: Exception - " + e.Message + " " }).response;
            }
        }

        /// <summary>
        /// GetSelfServiceDashboardList().
        /// </summary>
        [HttpPost]
        [Route("api/rest/SelfServiceDashboard/GetSelfServiceDashboardList/{version}")]
        public IHttpActionResult GetSelfServiceDashboardList(string version)
        {
            try
            {
                Initialize();
                // Returns the dashboard configurations for the given version; an empty list is not
                // null, so it still returns 200 with "[]".
                List<SelfServiceDashboard> selfServiceDashboardList = _selfServiceDashboardHelper.GetSelfServiceDashboardConfigList(version);

                if (selfServiceDashboardList != null)
                {
                    String selfServiceDashboardResult = JsonConvert.SerializeObject(selfServiceDashboardList);

                    HttpResponseMessage response = Request.CreateResponse(System.Net.HttpStatusCode.OK);
                    response.Content = new StringContent(selfServiceDashboardResult, Encoding.UTF8, "application/json");
                    return this.ResponseMessage(response);
                }
                return new Handlers.CustomExceptionHandler("ISM_4004", new string[] { "Unable to perform operation" }).response;
            }
            catch (Exception e)
            {
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong: Exception - " + e.Message + " " }).response;
            }
        }

        /// <summary>
        /// SaveSelfServiceDashboard().
        /// </summary>
        [HttpPost]
        [Route("api/rest/SelfServiceDashboard/SaveSelfServiceDashboard")]
        public IHttpActionResult SaveSelfServiceDashboard(SelfServiceDashboardRequestModel selfServiceDashboardRequestModel)
        {
            try
            {
                // Model binding leaves the parameter null when the body is missing or cannot be
                // bound; this is checked before any helper is built.
                if (selfServiceDashboardRequestModel == null)
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "SelfServiceDashboard parameters cannot be empty" }).response;
                }

                Initialize();
                string selfServiceDashboardResult = _selfServiceDashboardHelper.SaveSelfServiceDashboard(selfServiceDashboardRequestModel);

                if (!String.IsNullOrEmpty(selfServiceDashboardResult))
                {
                    // The helper's string is serialised again, so the body is a JSON string
                    // literal: a result of abc is sent as "abc" with quotes.
                    String result = JsonConvert.SerializeObject(selfServiceDashboardResult);

                    HttpResponseMessage response = Request.CreateResponse(System.Net.HttpStatusCode.OK);
                    response.Content = new StringContent(result, Encoding.UTF8, "application/json");
                    return this.ResponseMessage(response);
                }
                // A null or empty save result counts as a failed save.
                return new Handlers.CustomExceptionHandler("ISM_4004", new string[] { "Unable to perform operation" }).response;
            }
            catch (Exception e)
            {
                // The save failure message differs from the read actions so a client can tell
                // which operation threw.
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Something went wrong while saving the self service dashboard: Exception - " + e.Message + " " }).response;
            }
        }
    }
}
