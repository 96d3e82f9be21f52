/*
 * Validates a session key string and turns the outcome into an HttpAuthStatus. Each overload
 * forwards to the version with three out parameters. That version validates the key through the
 * management instance, builds a session context for the current HTTP request and loads its roles.
 * The overload that takes a role also checks the requested role and switches the session to it.
 */
using System;
using System.Linq;
using DataLayer;
using DataLayer.Security;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;

namespace SaaS.WebUI.Extensions
{
    public static class SessionKeyStringExtensions
    {
        public static HttpAuthStatus ValidateSession(this string sessionKey, out Roles roles)
        {
            SessionInfo sessionInfo;
            ISessionContext sessionContext;
            return ValidateSession(sessionKey, out roles, out sessionInfo, out sessionContext);
        }

        public static HttpAuthStatus ValidateSession(this string sessionKey, out Roles roles, out SessionInfo sessionInfo)
        {
            ISessionContext sessionContext;
            return ValidateSession(sessionKey, out roles, out sessionInfo, out sessionContext);
        }

        public static HttpAuthStatus ValidateSession(this string sessionKey, out SessionInfo sessionInfo, out ISessionContext sessionContext)
        {
            Roles roles;
            return ValidateSession(sessionKey, out roles, out sessionInfo, out sessionContext);
        }

        public static HttpAuthStatus ValidateSession(this string sessionKey, string role, out SessionInfo sessionInfo)
        {
            Roles roles;
            ISessionContext sessionContext;
            var status = ValidateSession(sessionKey, out roles, out sessionInfo, out sessionContext);
            // A failed status, including NoRolesAvailable, or an empty role is returned as is, so
            // no role check or switch happens.
            if (status != HttpAuthStatus.Ok || string.IsNullOrEmpty(role))
            {
                return status;
            }

            // Role names are compared ignoring case, so "admin" matches a role named "Admin";
            // ChangeRole then receives the caller's spelling.
            if (roles == null || !roles.Any(r => string.Equals(r.Name, role, StringComparison.OrdinalIgnoreCase)))
            {
                return HttpAuthStatus.InvalidRole;
            }

            sessionInfo.ChangeRole(role, false);
            return HttpAuthStatus.Ok;
        }

        /// <summary>
        /// The outs are cleared first, so each early return leaves them null. An empty key or a
        /// null session gives Failed, and a validation exception gives its mapped reason. With no
        /// roles the result is NoRolesAvailable, but sessionInfo and sessionContext stay set.
        /// </summary>
        public static HttpAuthStatus ValidateSession(this string sessionKey, out Roles roles, out SessionInfo sessionInfo, out ISessionContext sessionContext)
        {
            roles = null;
            sessionInfo = null;
            sessionContext = null;

            if (string.IsNullOrEmpty(sessionKey))
            {
                return HttpAuthStatus.Failed;
            }

            try
            {
                sessionInfo = ManagementInstance.ValidateSession(sessionKey, true, null);
            }
            catch (ValidateSessionException ex)
            {
                return ToHttpAuthStatus(ex.ExceptionReason);
            }

            if (sessionInfo == null)
            {
                return HttpAuthStatus.Failed;
            }

            // Reads the ambient HttpContext.Current, so this step needs a live request.
            sessionContext = new SessionContext(sessionInfo, System.Web.HttpContext.Current.Convert());
            roles = AuthenticationUtilities.GetRoles(sessionContext);
            return roles == null || roles.Count == 0 ? HttpAuthStatus.NoRolesAvailable : HttpAuthStatus.Ok;
        }

        /// <summary>
        /// Maps by member name, with case counted; a reason with no HttpAuthStatus member of the
        /// same name becomes Failed, and a reason named Success, OK or Valid maps to Ok.
        /// </summary>
        private static HttpAuthStatus ToHttpAuthStatus(AuthenticationStatus status)
        {
            HttpAuthStatus result;
            return Enum.TryParse(status.ToString(), out result) ? result : HttpAuthStatus.Failed;
        }
    }
}
