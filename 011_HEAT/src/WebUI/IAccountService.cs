/*
 * Declares the account and session operations of the web UI: resolving tenant, application path
 * and URL, tenant and provider lookups, authorization and role checks, role assignment,
 * frame-login cookie state and logout. Most members take the request's context items as a plain
 * IDictionary, plus the HttpContext where the request itself is needed.
 */
using System.Collections;
using System.Collections.Generic;
using DataLayer;
using Microsoft.AspNetCore.Http;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.WebUI
{
    public interface IAccountService
    {
        ISessionContext GetCurrentSessionContext(IDictionary contextItems);

        void InitializeLoginContext(IDictionary contextItems, HttpContext httpContext);

        string ResolveTenantId(IDictionary contextItems, HttpContext httpContext);

        string ResolveApplicationPath(IDictionary contextItems, HttpContext httpContext);

        string GetApplicationUrl(IDictionary contextItems);

        string GetContextTenantId(IDictionary contextItems, HttpContext httpContext);

        /// <summary>
        /// The default tenant and the default login id are the members that read the request cookie
        /// collection.
        /// </summary>
        string GetDefaultTenantId(IRequestCookieCollection requestCookies, HttpContext httpContext);

        bool IsTenantIdResolvedByUrl(IDictionary contextItems, HttpContext httpContext);

        bool IsUrlSharedByTenants(IDictionary contextItems, HttpContext httpContext);

        List<NameDisplayPair> GetAllTenants();

        bool TenantHasProvider(string tenantId, string providerName);

        string GetDefaultProviderName(string tenantId);

        string GetDefaultLoginId(IRequestCookieCollection requestCookies, IDictionary contextItems);

        bool IsForgotPasswordAllowed(IDictionary contextItems, HttpContext httpContext);

        bool IsAuthorized(IDictionary contextItems);

        bool IsRoleApplied(IDictionary contextItems);

        bool CanRoleBeAssigned(IDictionary contextItems, string role);

        void AssignRoleToCurrentSession(IDictionary contextItems, string role, HttpContext httpContext, bool rememberRole);

        IEnumerable<RoleDataNameDisplayPair> GetUserRoles(IDictionary contextItems);

        /// <summary>
        /// The frame-login members take outgoing cookies as a List&lt;DataLayer.HttpCookie&gt;, not
        /// as an ASP.NET cookie collection.
        /// </summary>
        void SetupFrameLoginState(List<DataLayer.HttpCookie> sendCookies, string frame, string refererUrl, string background);

        bool IsFrameLogin(IRequestCookieCollection requestCookies, List<DataLayer.HttpCookie> sendCookies);

        string GetStoredBackground(IRequestCookieCollection requestCookies, List<DataLayer.HttpCookie> sendCookies);

        string Logout(IDictionary contextItems, List<DataLayer.HttpCookie> sendCookies, string appPath, bool keepRole);

        /// <summary>
        /// This Logout overload starts from a session context the caller already holds, instead of
        /// from context items. Both overloads take the app path and a keepRole flag and return a
        /// string.
        /// </summary>
        string Logout(ISessionContext sessionContext, List<DataLayer.HttpCookie> sendCookies, string appPath, bool keepRole);
    }
}
