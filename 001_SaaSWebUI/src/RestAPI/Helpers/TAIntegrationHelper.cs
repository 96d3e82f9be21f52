/*
 * Builds RestSharp requests that carry the session key in the Authorization header, with the POST,
 * update and GET shortcuts all funneling into CreateRequest.
 */
using DataLayer;
using RestSharp;
using System;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class TAIntegrationHelper
    {
        public RestRequest CreatePOSTRequest(string url, Object payload, ISessionContext session)
        {
            return CreateRequest(url, Method.Post, session, payload);
        }

        /// <summary>
        /// Produces the same POST request as CreatePOSTRequest.
        /// </summary>
        public RestRequest CreateUpdateRequest(string url, Object payload, ISessionContext session)
        {
            return CreateRequest(url, Method.Post, session, payload);
        }
        public RestRequest CreateGETRequest(string url, ISessionContext session)
        {
            return CreateRequest(url, Method.Get, session);
        }
        public RestRequest CreateRequest(string url, Method method, ISessionContext session, Object payload = null)
        {
            var request = new RestRequest(url, method);
            request.AddHeader("Authorization", session.SessionKey());
            // A body is attached only when a payload is given, serialized as JSON; GET requests
            // from CreateGETRequest carry none.
            if (payload != null)
            {
                request.RequestFormat = DataFormat.Json;
                request.AddJsonBody(payload);
            }
            return request;
        }
    }
}
