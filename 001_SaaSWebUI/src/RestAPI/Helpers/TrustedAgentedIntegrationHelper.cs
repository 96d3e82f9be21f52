/*
 * Fetches one page of trusted agent events from a configured web service with RestSharp and
 * returns the raw HTTP status and body. The constructor trims the service URL once, and each call
 * appends a resource path that begins with a slash. Request building, including what the session
 * contributes, is left to TAIntegrationHelper.
 */
using DataLayer;
using ServiceManager.Logging;
using RestSharp;
using System;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class TrustedAgentedIntegrationHelper : ITrustedAgentedIntegrationHelper
    {
        #region Constructor
        string _serviceUrl;
        RestClient _client;
        TAIntegrationHelper _authHelper;
        private const string Error_code = "TA-API-01100";

        public TrustedAgentedIntegrationHelper(string serviceurl)
        {
            _serviceUrl = serviceurl.EndsWith("/") ? serviceurl.Substring(0, serviceurl.Length - 1) : serviceurl;
            _client = new RestClient();
            _authHelper = new TAIntegrationHelper();
        }
        #endregion Constructor

        /// <summary>
        /// This method is used to call the webservice method to get trusted agent events.
        /// </summary>
        /// <param name="session"></param>
        /// <returns>returns the response holding the trusted agent events.</returns>
        public TrustedAgentResponse GetTrustedAgentsEvent(ISessionContext session, int pageNumber, int pageSize)
        {
            try
            {
                var resource = string.Format("/api/trustedagentevent?pageNumber={0}&pageSize={1}", pageNumber, pageSize);
                var request = _authHelper.CreateGETRequest(_serviceUrl + resource, session);
                var response = _client.Execute(request);
                // Non-success statuses are returned in the response object, not thrown, so callers
                // must check status themselves.
                TrustedAgentResponse resp = new TrustedAgentResponse { status =response.StatusCode,content= response.Content};
                return resp;
                
            }
            catch (Exception e)
            {
                // An exception from building or executing the request is logged under Error_code
                // and becomes a null result.
                LoggingContext logContext = new LoggingContext(session.ApplicationID());
                LogAccess logger = new LogAccess();
                logger.LogError(Error_code, SubSystemID.SSM_APPSERVER, logContext, e, "-- GetAgentPolicy - Unable to Get AgentPolicy");
                return null;
            }
        }
    }
}
