/*
 * Turns REST API credentials into sessions and tokens. GetSessionContext accepts an API key,
 * written either as "api-key <key>" or "rest_api_key=<key>", or a plain session key, and wraps the
 * resulting SessionInfo. RequestToken performs an OAuth resource owner password grant against a
 * token endpoint given per call. The explicit IAuthenticationContext login and logout methods
 * delegate to OBTATECIntegrationController and report failures as null or a status string.
 */
using System;
using System.Web;
using IdentityModel.Client;
using DataLayer;
using SaaS.WebUI.RestAPI.Interfaces;
using ServiceManager.Logging;
using SaaS.WebUI.Management;
using DataLayer.Security;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class AuthenticationHelper : IAuthenticationContext
    {
        /// <summary>
        /// Replaced at the start of every RequestToken call, so it points at the endpoint of the
        /// most recent request.
        /// </summary>
        TokenClient tokenclient;
        public ISessionContext GetSessionContext(string sessionKey)
        {
            if (!string.IsNullOrEmpty(sessionKey))
            {
                SessionInfo sessInfo = null;
                try
                {
                    // Normalises the header form so both forms go through the API key branch
                    // below. For example, "api-key abc" becomes "rest_api_key=abc".
                    if(sessionKey.StartsWith("api-key "))
                    {
                        sessionKey = sessionKey.Replace("api-key ", "rest_api_key=");
                    }
                    if (sessionKey.StartsWith("rest_api_key="))
                    {
                        // The key is the text after the first '=' up to any next '=', so
                        // "rest_api_key=abc" yields "abc". An empty value skips authentication and
                        // leaves sessInfo null.
                        string[] values = sessionKey.Split('=');
                        if (values.Length >= 2 && !string.IsNullOrWhiteSpace(values[1]))
                        {
                            sessionKey = values[1]; // To extract API Key
                            sessInfo = ManagementInstance.AutheticateByAPIKey(sessionKey);
                        }
                    }                       
                    else                    
                        sessInfo = ManagementInstance.ValidateSession(sessionKey, true);                                                            
                                                           
                    // A SessionContext is created even when sessInfo stayed null. Any exception
                    // from authentication or validation is swallowed, and the method returns null
                    // instead.
                    return new SessionContext(sessInfo);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        public void setTokenEndPoint(string tokenEndPoint)
        {
            tokenclient = new TokenClient(new System.Net.Http.HttpClient(), new TokenClientOptions { Address = tokenEndPoint });
        }

        public string RequestToken(string userName,string password, string scope,string cid,string gtype,string c_secret, string c_audience, string TokenEndPoint)
        {
            setTokenEndPoint(TokenEndPoint);
            if (tokenclient != null)
            {
                var tokenClientParams = new
                {
                    client_id = cid,
                    client_secret = c_secret,
                    audience = c_audience,
                    grant_type = gtype
                };
                // Blocks on the asynchronous request. client_id, client_secret, audience and
                // grant_type are sent as extra parameters alongside user name, password and scope.
                // An error response gives null.
                var tokenResponse = tokenclient.RequestResourceOwnerPasswordAsync(userName, password, scope, tokenClientParams).Result;
                if (!tokenResponse.IsError)
                {
                    return tokenResponse.AccessToken;
                }
            }
            return null;
        }

        string IAuthenticationContext.SessLoginEndPoint(string userName, string password, string tenantId, string role)
        {
            OBTATECIntegrationConnectionResponse response = null;
            try
            {
                // The controller is built with a null session context. A ValidateSessionException
                // from Connect is reported as null.
                var controller = new Services.OBTATECIntegrationController(null);
                response = controller.Connect(userName, password, tenantId, role);
            }
            catch (ValidateSessionException)
            {
                return null;
            }
            return response.sessionKey;
        }

        string IAuthenticationContext.SessLogoutEndPoint(ISessionContext SessionContext, string sessionKey, string tenantId)
        {
            try
            {
                // Only ValidateSessionException maps to "Session Not Found". Any other exception
                // propagates to the caller.
                var controller = new Services.OBTATECIntegrationController(SessionContext);
                controller.Disconnect(sessionKey, tenantId);
            }
            catch(ValidateSessionException)
            {
                return "Session Not Found";
            }
            return "Successfully Logout";
        }
    }
}
