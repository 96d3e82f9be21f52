using AppServer.Common;
using DataLayer;
using HEAT.WebUI.Security.Session;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    public class OIDCAuthorize : IOIDCAuthorize
    {
        public OIDCAuthorize()
        {
        }

        /// <summary>
        /// Authorize Or logout the user.
        /// </summary>
        /// <param name="username">The user name.</param>
        /// <param name="password">The password.</param>
        /// <param name="appId">The app id.</param>
        /// <param name="tzoffset">The tzoffset.</param>
        /// <param name="timezoneName">The timezone name.</param>
        /// <param name="httpContext">The http context.</param>
        /// <param name="sendCookies">The list of Http Cookie.</param>
        /// <param name="appPath">The app path.</param>
        /// <param name="tempPassword">The value indicating whether password is temporal.</param>
        /// <returns>The AuthStatus.</returns>
        public AuthStatus AuthorizeForUI(
          string username,
          string password,
          string appId,
          int tzoffset,
          string timezoneName,
          HttpContext httpContext,
          List<DataLayer.HttpCookie> sendCookies,
          string appPath,
          out bool tempPassword)
        {
            return SessionController.AuthorizeForUI(username, password, appId, tzoffset, timezoneName, httpContext, sendCookies, appPath, out tempPassword);
        }

        /// <summary>
        /// Authenticates a user by passing through password authentication.
        /// </summary>
        /// <param name="appId"> This is a fake app, it does not exist in ISM. </param>
        /// <param name="loginId">The login id.</param>
        /// <returns> non-password session. </returns>
        public SessionInfo AuthenticateUserById(string appId, string loginId)
        {
            var context = ContextConverter.Convert(HttpContext.Current);
            SessionInfo session = ManagementInstance.AuthenticateUserById(appId, loginId, false, new SessionContext(context));
            return session;
        }

        /// <summary>
        /// Validates an existing session
        /// Throws an exception if the sessionId is not found, tenant is not enabled or if the session is invalid.
        /// </summary>
        /// <param name="appId">This is a fake app, it does not exist in ISM</param>
        /// <param name="sid">Session GID.</param>
        /// <param name="loginId">The login id.</param>
        /// <returns> non-password session</returns>
        public SessionInfo ValidateSession(string appId, string sid, string loginId)
        {
            // OIDC Token is sensitive, should not use Cache Sync
            SessionInfo session = ManagementInstance.ValidateSession(string.Concat(appId, '#', sid), true, loginId);
            return session;
        }
    }
}
