/*
 * Renews a user session from a page that closes its own browser window when it succeeds. With
 * identity-server browser auth enabled, it only closes the window for an authenticated user or
 * redirects to the application root. Otherwise it collects the previous session's tenant, user,
 * role, timezone, SSO and sid values from cookies into OldSessionData. If those are complete,
 * SecurityController.DoAuth decides the outcome: an SSO fallback redirects to the provider with a
 * return URL back to this page, while a null result or a role-selection revision writes renewal
 * cookies and closes the window. Incomplete data shows the failure label instead.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Security.Claims;
using HEAT.Legacy.Authentication.Sso;
using Microsoft.Owin;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Caching;
using SaaS.WebUI.Services;
using SaaS.WebUI.Context;
using SaaS.WebUI.Account;
using DataLayer;
using DataLayer.DataServices;
using HEAT.ServiceHelpers.Security;
using HEAT.ServiceHelpers.Sso;
using HEAT.ServiceHelpers.SessionService.bll;
using HEAT.ServiceHelpers;
using HttpContext = System.Web.HttpContext;

namespace SaaS.WebUI
{
    public class SaaSExternalSessionRenew : System.Web.UI.Page
    {
        /// <summary>
        /// Filled at the start of the non-identity-server path of Page_Load;
        /// RedirectToExternalLoginPage and RenewSession read it, so they must run after that.
        /// </summary>
        private OldSessionData sessionData;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.Button btnRenew;
        protected System.Web.UI.WebControls.Label lblFailed;
        protected System.Web.UI.WebControls.Label lblSuccess;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(Context.Convert()))
            {
                var identity = HttpContext.Current.GetOwinContext().Authentication.User.Identity as ClaimsIdentity;
                if (identity != null && identity.IsAuthenticated)
                {
                    // The close script is registered through the button, so the page closes itself
                    // once it renders.
                    ScriptManager.RegisterClientScriptBlock(this.btnRenew, this.btnRenew.GetType(), "Close", "window.close();", true);
                }
                else
                {
                    // An unauthenticated user under browser auth is sent to the application root
                    // instead of being renewed here.
                    Context.Response.Redirect("~/");
                }

                return;
            }

            this.sessionData = new OldSessionData(Context);

            if (this.sessionData.isValid())
            {
                // Only two ExceptionReason values lead to an action; any other non-null result
                // leaves the labels in their markup state.
                var session = SecurityController.DoAuth(Context);
                if (session != null)
                {
                    if (session.ExceptionReason == DataLayer.Security.AuthenticationStatus.SsoFallbackLoginRequired)
                    {
                        // Logging in again reuses the SSO login id and provider taken from the old
                        // session's sid.
                        var login = new SsoLogin(this.sessionData.SsoLoginId, this.sessionData.AuthProvider);
                        this.RedirectToExternalLoginPage(login, false);
                    }
                    else if (session.ExceptionReason == DataLayer.Security.AuthenticationStatus.RoleSelectionDecisionRevision)
                    {
                        RenewSession();
                    }
                }
                else
                {
                    RenewSession();
                }
            }
            else
            {
                var message = this.Request.QueryString["message"];
                if (!String.IsNullOrEmpty(message))
                {
                    // HTML-encoded so text from the query string is shown literally and not
                    // rendered as markup.
                    this.lblFailed.Text = HttpUtility.HtmlEncode(message);
                }
                this.lblFailed.Visible = true;
                this.lblSuccess.Visible = false;
            }
        }

        /// <summary>
        /// The application path comes from the context item that OwinStartup populates, with a
        /// resolved "~/" as fallback; the return URL points back to this page so the renewal
        /// completes here after the provider login.
        /// </summary>
        private void RedirectToExternalLoginPage(SsoLogin ssoLogin, bool isIdpInitatedLogin)
        {
            String tenantId = this.sessionData.TenantId;
            var context = HttpContext.Current.Convert();
            var applicationPath = (string)Context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(context.Request, "~/");
            var returnUrl = UrlResolver.ResolveServerUrl(context.Request, "~/SaaSExternalSessionRenew.aspx");
            DataLayer.Security.Sso.SsoLoginController.RedirectToProviderPage(tenantId,
                sessionData.SessionTZOffset,
                sessionData.SessionTimezoneName,
                applicationPath,
                sessionData.UserId,
                returnUrl,
                ssoLogin,
                isIdpInitatedLogin,
                true,
                this.btnRenew,
                new SessionContext(context));
        }

        /// <summary>
        /// Shows success, writes a session-active cookie with value "1" on the application path,
        /// adds the renewal CSRF cookie when the sid parses, and then closes the window.
        /// </summary>
        private void RenewSession()
        {
            lblFailed.Visible = false;
            lblSuccess.Visible = true;

            var context = HttpContext.Current.Convert();

            String applicationPath = (string)Context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(context.Request, "~/");

            DataLayer.HttpCookie sidCookie = DataLayer.CookieController.CreateCookie(ContextConst.SessionActiveCookie, "1", applicationPath, null);
            SessionKey key = SessionKey.Parse(this.sessionData.SessionKey);
            DataLayer.HttpCookie renewalCsrfCookie = null;
            // When the stored sid does not parse to a key, only the session-active cookie is
            // written.
            if (key != null)
            {
                // The CSRF token comes from the stored session info for the sid's tenant and
                // session ids.
                String renewalCsrfToken = SecurityController.GetSessionCsrfTokenString(SessionInfo.Get(key.TenantID, key.SessionID));
                renewalCsrfCookie = DataLayer.CookieController.CreateCookie(ContextConst.RenewalCsrfTokenCookie, renewalCsrfToken, applicationPath, null);
            }

            System.Web.HttpCookie hiddenSidCookie = sidCookie.Convert();
            System.Web.HttpCookie activeSidCookie = sidCookie.Convert();

            Response.Cookies.Add(hiddenSidCookie);
            if (renewalCsrfCookie != null)
                Response.Cookies.Add(renewalCsrfCookie.Convert());

            ScriptManager.RegisterClientScriptBlock(this.btnRenew, this.btnRenew.GetType(), "Close", "window.close();", true);
        }

        /// <summary>
        /// Snapshot of the previous session; after construction every string field is non-null,
        /// with "" standing for absent.
        /// </summary>
        private struct OldSessionData
        {
            public string TenantId;
            public string UserId;
            public string SessionRole;
            public int SessionTZOffset;
            public string SessionTimezoneName;
            public string SsoLoginId;
            public string AuthProvider;
            public string SessionKey;

            public OldSessionData(HttpContext Context)
            {
                var httpContext = Context.Convert();

                this.TenantId = AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.AppId) ?? "";
                this.UserId = AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.UserName) ?? "";
                this.SessionRole = AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.RoleName) ?? "";
                // An absent or unparsable offset becomes 0.
                if (!int.TryParse(AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.TZOffset), out this.SessionTZOffset))
                    this.SessionTZOffset = 0;
                this.SessionTimezoneName = AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.TimezoneName) ?? "";

                var sidCookie = httpContext.GetSidCookie().Convert();
                this.SessionKey = sidCookie == null || sidCookie.Value == null ? "" : sidCookie.Value;
                this.SsoLoginId = "";
                this.AuthProvider = "";
                if (sidCookie != null)
                {
                    // The session context is built from the raw sid value and supplies only the
                    // SSO login id and provider name, each defaulting to "".
                    var sessionContext = SecurityController.CreateUnsafeSessionContext(sidCookie.Value);
                    if (sessionContext != null)
                    {
                        this.SsoLoginId = sessionContext.SsoLoginId() ?? "";
                        this.AuthProvider = sessionContext.AuthProviderName() ?? "";
                    }
                    DataLayer.SessionKey key = DataLayer.SessionKey.Parse(sidCookie.Value);
                    // The tenant from the user-settings cookie takes precedence; the sid's tenant
                    // only fills it when that is empty.
                    if (string.IsNullOrEmpty(this.TenantId) && key != null)
                        this.TenantId = key.TenantID;
                }
                // Makes sure the tenant is "" rather than null even when the parsed key had no
                // tenant.
                if (string.IsNullOrEmpty(this.TenantId))
                    this.TenantId = "";

            }

            /// <summary>
            /// Tenant, user and role must all be non-empty; the timezone, SSO and sid fields are
            /// optional.
            /// </summary>
            public bool isValid()
            {
                return !string.IsNullOrEmpty(this.TenantId)
                    && !string.IsNullOrEmpty(this.UserId)
                    && !string.IsNullOrEmpty(this.SessionRole);
            }
        }
    }
}
