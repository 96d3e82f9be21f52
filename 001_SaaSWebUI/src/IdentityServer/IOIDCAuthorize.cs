/*
 * Contract for authenticating users of an app: AuthorizeForUI takes credentials, time-zone data,
 * the HTTP context and a cookie list, and returns an AuthStatus and a tempPassword flag; the other
 * members return SessionInfo for a login or a session.
 */
using System.Collections.Generic;
using System.Web;
using DataLayer;
using HEAT.WebUI.Security.Session;

namespace SaaS.WebUI.IdentityServer
{
    public interface IOIDCAuthorize
    {
        AuthStatus AuthorizeForUI(
          string username,
          string password,
          string appId,
          int tzoffset,
          string timezoneName,
          HttpContext httpContext,
          List<DataLayer.HttpCookie> sendCookies,
          string appPath,
          out bool tempPassword);

        SessionInfo AuthenticateUserById(string appId, string loginId);

        SessionInfo ValidateSession(string appId, string sid, string loginId);
    }
}
