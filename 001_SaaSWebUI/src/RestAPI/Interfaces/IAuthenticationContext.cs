/*
 * Contract for session handling: resolving a session context from a key, requesting a token from a
 * given endpoint, and logging a user in or out of a tenant.
 */
using DataLayer;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IAuthenticationContext
    {
        ISessionContext GetSessionContext(string sessionKey);
        string RequestToken(string userName, string password, string scope, string cid, string gtype, string c_secret, string c_audience, string TokenEndpoint);
        string SessLoginEndPoint(string userName, string password, string tenantId, string role);
        string SessLogoutEndPoint(ISessionContext SessionContext, string sessionKey, string tenantId);
    }
}
