/*
 * Reads per-request service state from the current HttpContext's Items collection: session token,
 * role, user, application id and path, outgoing cookies and session context. The assert methods
 * turn missing state into a ServiceException carrying an HTTP status code. Checks run in order:
 * availability (503), then authorization (403), then role (412).
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Services
{
    public class WCFService
    {
        public HttpContext Context
        {
            get { return HttpContext.Current; }
        }

        public bool IsAvailable
        {
            get { return true; }
        }

        public bool IsAuthorized
        {
            // Any non-null token counts as authorized, because the token's value is never
            // inspected.
            get { return Context.Items[ContextConst.SessionToken] != null; }
        }

        public bool IsConnected
        {
            get { return IsAvailable; }
        }

        public bool AppAware
        {
            // The null check comes before the unboxing cast, so a missing key yields false instead
            // of a NullReferenceException.
            get { return Context.Items[ContextConst.AppAware] != null && (bool)Context.Items[ContextConst.AppAware]; }
        }

        public bool AppRoleApplied
        {
            // An empty role string counts as not applied, just like a missing key.
            get { return Context.Items[ContextConst.SessionRole] != null && ((string)Context.Items[ContextConst.SessionRole]).Length > 0; }
        }

        public string AppRole {
            get {
                return Context.Items[ContextConst.SessionRole]==null?"":(string)Context.Items[ContextConst.SessionRole];
            }
        }

        public string AppUser
        {
            // A missing user gives "", so callers can use the result without a null check.
            get { return Context.Items[ContextConst.SessionUser] == null ? "" : (string)Context.Items[ContextConst.SessionUser]; }
        }

        public string ApplicationId
        {
            // Unlike AppRole and AppUser, this returns null when the key is absent.
            get { return (string)Context.Items[ContextConst.ApplicationId]; }
        }

        public string AppPath
        {
            get
            {
                var context = ContextConverter.Convert(System.Web.HttpContext.Current);
                // A stored path takes precedence; otherwise "~/" is resolved against the current
                // request.
                return (string)Context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(context.Request, "~/");
            }
        }

        public List<HttpCookie> SendCookies
        {
            get
            {
                // Keyed by a literal rather than a ContextConst member; returns null if nothing
                // was stored.
                return (List<HttpCookie>) Context.Items["_SEND_COOKIES_"];
            }
        }

        public SessionContext SessionContext
        {
            get
            {
                return (SessionContext) Context.Items[ContextConst.SessionContext];
            }
        }

        public bool AppAttached
        {
            get { return Context.Items[ContextConst.AppAvailable] != null; }
        }

        protected void AppAssert()
        {
            if (IsAvailable)
                return;
            SendError(503, S._S("Application is not available, try to connect later !"));
        }

        protected void AuthAssert()
        {
            AppAssert();
            if (IsAuthorized)
                return;
            SendError(403, S._S("You are not authorized."));
        }

        protected void SessionAssert()
        {
            AppAssert();
            // AuthAssert calls AppAssert again, so the availability check runs twice before the
            // role check.
            AuthAssert();
            if (AppRoleApplied)
                return;
            SendError(412, S._S("Role is not assigned to Your session !"));
        }

        protected static void SendError(int Status, string Message)
        {
            // Never returns normally, so each assert relies on this throw to stop the caller.
            throw new ServiceException(Status, Message);
        }
    }
}
