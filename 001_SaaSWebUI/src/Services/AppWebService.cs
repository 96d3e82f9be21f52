/*
 * Base class for the web services. It reads the request's session state from the item bag of
 * whichever HTTP context is present: the classic System.Web context when it exists, otherwise the
 * ASP.NET Core context passed to the constructor. The properties read values stored under
 * ContextConst keys. Some of them, such as SessionContext and SendCookies, create an object and
 * store it back so later reads in the same request get the same instance. The Assert methods are
 * layered, availability then authentication then session role then admin rights. Each failure
 * calls SendError, which throws ServiceException, so the code after a failed assert never runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using DataLayer;
using DataLayer.Security;
using Logging.Counters;
using SaaS.WebUI.Context;
using ServiceManager.Logging;

namespace SaaS.WebUI.Services
{
    public class AppWebService : WebService
    {
        private const string SendCookiesKey = "_SEND_COOKIES_";

        /// <summary>
        /// Set only by the ASP.NET Core constructor. When it is null, the classic Context is the
        /// only item source.
        /// </summary>
        private readonly Microsoft.AspNetCore.Http.HttpContext _httpContextCore;

        public AppWebService()
        {
        }

        public AppWebService(Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            _httpContextCore = httpContext;
        }

        /// <summary>
        /// Uses the injected core context if there is one; otherwise it converts the classic one.
        /// </summary>
        protected Microsoft.AspNetCore.Http.HttpContext HttpContextCore => _httpContextCore ?? ContextConverter.Convert(Context);

        /// <summary>
        /// Always true, so IsConnected is true and AppAssert never raises its 503.
        /// </summary>
        public bool IsAvailable => true;

        /// <summary>
        /// Authorized means only that a session token is stored for this request; its value is not
        /// checked here.
        /// </summary>
        public bool IsAuthorized => GetItem(ContextConst.SessionToken) != null;

        public bool IsConnected => IsAvailable;

        public bool AppAware => GetItem(ContextConst.AppAware) as bool? ?? false;

        public bool AppRoleApplied => !string.IsNullOrEmpty(GetItem(ContextConst.SessionRole) as string);

        public string AppRole => GetItem(ContextConst.SessionRole) as string ?? string.Empty;

        public string AppUser => GetItem(ContextConst.SessionUser) as string ?? string.Empty;

        public string ApplicationId => GetItem(ContextConst.ApplicationId) as string;

        public string AppPath
        {
            get
            {
                var path = GetItem(ContextConst.ApplicationPath) as string;
                // Falls back to the application root URL resolved from the current request when no
                // path was stored.
                return path ?? UrlResolver.ResolveUrl(HttpContextCore.Request, "~/");
            }
        }

        public bool AppAttached => GetItem(ContextConst.AppAvailable) != null;

        /// <summary>
        /// Created on first access and stored in the context, so everything in one request adds to
        /// the same list. With no context at all, SetItem drops it and each access returns a new
        /// empty list.
        /// </summary>
        public List<System.Web.HttpCookie> SendCookies
        {
            get
            {
                var cookies = GetItem(SendCookiesKey) as List<System.Web.HttpCookie>;
                if (cookies == null)
                {
                    cookies = new List<System.Web.HttpCookie>();
                    SetItem(SendCookiesKey, cookies);
                }

                return cookies;
            }
        }

        public SessionContext SessionContext
        {
            get
            {
                // The stored item may be any ISessionContext. It is wrapped in a SessionContext
                // once and the wrapper is stored back, so later reads skip the wrapping. A missing
                // item, or one of another type, yields null.
                var item = GetItem(ContextConst.SessionContext);
                var sessionContext = item as SessionContext;
                if (sessionContext == null && item is ISessionContext)
                {
                    sessionContext = new SessionContext((ISessionContext)item);
                    SetItem(ContextConst.SessionContext, sessionContext);
                }

                return sessionContext;
            }
        }

        public string LanguagePack => SessionContext?.LanguagePack() ?? SaaS.Localization.Infrastructure.LocalizationInstance.LanguageConfiguration.DefaultLanguagePack;

        public SessionPerks SessionPerks
        {
            get
            {
                // Perks stored directly in the context take precedence over those derived from the
                // session; with neither, the result is None.
                if (GetItem(ContextConst.SessionPerks) is SessionPerks perks)
                {
                    return perks;
                }

                return SessionContext?.SessionPerks() ?? SessionPerks.None;
            }
        }

        /// <summary>
        /// Prefers the classic context. When neither context is set, every key reads as null.
        /// </summary>
        private object GetItem(string key)
        {
            if (Context != null)
            {
                return Context.Items[key];
            }

            object value = null;
            _httpContextCore?.Items.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// With no context available, the write is silently discarded.
        /// </summary>
        private void SetItem(string key, object value)
        {
            if (Context != null)
            {
                Context.Items[key] = value;
            }
            else if (_httpContextCore != null)
            {
                _httpContextCore.Items[key] = value;
            }
        }

        protected void AppAssert()
        {
            if (IsAvailable)
            {
                return;
            }

            SendError(503, S._S("Application is not available, try to connect later !"));
        }

        protected void AuthAssert()
        {
            AuthAssert(StatusCode.NoAccess);
        }

        /// <summary>
        /// Runs AppAssert first, then requires a session token; the failure uses the caller's
        /// status code.
        /// </summary>
        protected void AuthAssert(int errorStatus)
        {
            AppAssert();
            if (IsAuthorized)
            {
                return;
            }

            SendError(errorStatus, S._S("You are not authorized."));
        }

        protected void SessionAssert()
        {
            SessionAssert(412);
        }

        /// <summary>
        /// Requires authentication and then both a role and a SessionContext; a missing one of
        /// either fails with errorStatus.
        /// </summary>
        protected void SessionAssert(int errorStatus)
        {
            AuthAssert(errorStatus);
            if (AppRoleApplied && SessionContext != null)
            {
                return;
            }

            SendError(errorStatus, S._S("Role is not assigned to Your session !"));
        }

        /// <summary>
        /// Same checks as SessionAssert(int) except that the availability check is optional.
        /// Because SendError throws, the role check is reached only when the caller is authorized.
        /// </summary>
        protected void SessionAssert(int errorStatus, bool checkAvailability)
        {
            if (checkAvailability)
            {
                AppAssert();
            }

            if (!IsAuthorized)
            {
                SendError(errorStatus, S._S("You are not authorized."));
            }

            if (!AppRoleApplied || SessionContext == null)
            {
                SendError(errorStatus, S._S("Role is not assigned to Your session !"));
            }
        }

        protected void AdminRightsAssert()
        {
            SessionAssert();
            if (Authorization.CanRunAdminTool(SessionContext))
            {
                return;
            }

            SendError(StatusCode.NoAccess, S._S("You do not have rights to complete the operation!"));
        }

        /// <summary>
        /// Passes if the session has either the FrsAdmin or the SuperAdmin perk, after the full
        /// admin check.
        /// </summary>
        protected void FRSAdminRightsAssert()
        {
            AdminRightsAssert();
            if ((SessionContext.SessionPerks() & (SessionPerks.FrsAdmin | SessionPerks.SuperAdmin)) != SessionPerks.None)
            {
                return;
            }

            SendError(StatusCode.NoAccess, S._S("You do not have rights to complete the operation!"));
        }

        protected void QuickActionRightsAssert()
        {
            SessionAssert();
        }

        /// <summary>
        /// Changes are allowed unless the context flags metadata as read-only; a missing flag
        /// counts as writable.
        /// </summary>
        protected void MetaDataChangeAssert()
        {
            AdminRightsAssert();
            if (!(GetItem(ContextConst.IsMetaReadOnly) as bool? ?? false))
            {
                return;
            }

            SendError(StatusCode.NoAccess, S._S("Metadata is read-only. Changes are not allowed."));
        }

        /// <summary>
        /// When metadata is read-only, a change still passes if exclusionComponent matches an entry
        /// of the exclusion list, ignoring case. A null or empty component never matches.
        /// </summary>
        protected void MetaDataChangeAssert(string exclusionComponent)
        {
            AdminRightsAssert();
            if (!(GetItem(ContextConst.IsMetaReadOnly) as bool? ?? false))
            {
                return;
            }

            var exclusions = GetItem(ContextConst.MetaReadOnlyExclusionList) as IEnumerable<string>;
            if (!string.IsNullOrEmpty(exclusionComponent) && exclusions != null
                && exclusions.Any(e => string.Equals(e, exclusionComponent, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            SendError(StatusCode.NoAccess, S._S("Metadata is read-only. Changes are not allowed."));
        }

        /// <summary>
        /// The SkipAuthorization flag bypasses the name check. Otherwise only a null or empty
        /// operationName is rejected, and any other name passes.
        /// </summary>
        protected void OperationPermissionAssert(string operationName)
        {
            SessionAssert();
            if (GetItem(ContextConst.SkipAuthorization) as bool? ?? false)
            {
                return;
            }

            if (string.IsNullOrEmpty(operationName))
            {
                SendError(StatusCode.NoAccess, S._S("You do not have rights to complete the operation!"));
            }
        }

        /// <summary>
        /// Copies any sequence into an object array inside a SUCCESS result. A null sequence gives
        /// an empty Data array, not null.
        /// </summary>
        protected static GenericResult Generalize(System.Collections.IEnumerable items)
        {
            var data = new List<object>();
            if (items != null)
            {
                foreach (var item in items)
                    data.Add(item);
            }
            return new GenericResult { Code = ResultCodes.SUCCESS, Data = data.ToArray() };
        }

        protected LoggingContext GetLoggingContext()
        {
            // The session's application id wins over the ApplicationId item.
            var sessionContext = GetItem(ContextConst.SessionContext) as ISessionContext;
            return GetLoggingContext(sessionContext != null ? sessionContext.ApplicationID() : ApplicationId);
        }

        protected static LoggingContext GetLoggingContext(string applicationId)
        {
            return new LoggingContext(applicationId);
        }

        protected static void AddEventCount(string tenantId, TenantCounterObject counterObject, string counterDetail, int count = 1)
        {
            // A null counterDetail is sent as an empty string.
            RollupTenantCounter.AddCount(tenantId, counterObject, counterDetail ?? string.Empty, count);
        }

        public static void SendError(string message)
        {
            SendError(500, message);
        }

        /// <summary>
        /// Always throws ServiceException with the status. When data is a System.Web HttpContext,
        /// the status is also stored in its items under ErrorStatusCode before the throw.
        /// </summary>
        public static void SendError(int status, string message, object data = null)
        {
            var context = data as HttpContext;
            if (context != null)
            {
                context.Items[ContextConst.ErrorStatusCode] = status;
            }

            throw new ServiceException(status, message);
        }
    }
}
