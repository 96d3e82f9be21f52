/*
 * Code-behind of the login page. On load it runs authentication, and when the request already
 * carries a session token, a user and a non-empty role, it redirects straight into the application
 * instead of showing the form. Page_Init fills the footer texts through S._S so they follow the
 * current language pack. GetServerURL and GetInnerPageURL return URLs for the page to use, either
 * the tenant intro page or the SaaSLogin page with the incoming query kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SaaS.Shared;
using SaaS.Shared.Controllers;
using SaaS.WebUI.Account;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using SaaS.WebUI.Workspace;
using DataLayer;

namespace SaaS.WebUI
{
    public class Login : Page
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl prgFooterMsg;
        protected System.Web.UI.HtmlControls.HtmlGenericControl prgCopyright;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkPolicy;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkTerms;

        /// <summary>
        /// Always true, so it never blocks the redirect in Page_Load.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// True once a session token is in the request items, which Page_Load checks after
        /// SecurityController.DoAuth.
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                return Context.Items[ContextConst.SessionToken] != null;
            }
        }

        /// <summary>
        /// Never returns null, so the AppUser != null test in Page_Load always passes; an empty
        /// string stands for no user.
        /// </summary>
        public string AppUser
        {
            get
            {
                return Context.Items[ContextConst.SessionUser] == null ? "" : (string)Context.Items[ContextConst.SessionUser];
            }
        }

        /// <summary>
        /// A role must be present and non-empty.
        /// </summary>
        public bool AppRoleApplied
        {
            get
            {
                return Context.Items[ContextConst.SessionRole] != null && ((string)Context.Items[ContextConst.SessionRole]).Length > 0;
            }
        }

        public SessionContext SessionContext
        {
            get
            {
                return (SessionContext)Context.Items[ContextConst.SessionContext];
            }
        }

        #region logoff

        /// <summary>
        /// Sends an already signed-in user on. A non-empty 'role' query value goes to
        /// SaaSLogin.aspx, and anything else goes to Default.aspx. 'message' is removed from any
        /// forwarded query, and 'NoDefaultProvider' is removed only for the Default.aspx target.
        /// Example: ?role=x&amp;message=y redirects to SaaSLogin.aspx?role=x.
        /// </summary>
        private void RedirectTo()
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
            string relativePath = UrlResolver.ResolveUrl(httpContext.Request, "~/");
            string RestOfUrl = String.Empty;
            bool ssoAutoSignIn = false;
            System.Collections.Specialized.NameValueCollection query = null;

            if (!string.IsNullOrEmpty(Request.Url.Query))
            {
                query = HttpUtility.ParseQueryString(Request.Url.Query);
                ssoAutoSignIn = !string.IsNullOrEmpty(query.Get("role"));
                query.Remove("message");
                // The parsed collection's ToString serializes the remaining pairs back into a
                // URL-encoded query string.
                RestOfUrl = "?" + query;
            }

            if (ssoAutoSignIn)
            {
                string fileName = "SaaSLogin.aspx";
                string serverUrl = UrlResolver.ResolveServerUrl(httpContext.Request, relativePath);

                string linkToLogin = serverUrl + fileName + RestOfUrl;

                Response.Redirect(linkToLogin);
                return;
            }

            if (query != null)
            {
                query.Remove("NoDefaultProvider");
                RestOfUrl = "?" + query;
            }

            string fileName1 = "Default.aspx";
            string serverUrl1 = UrlResolver.ResolveServerUrl(httpContext.Request, relativePath);

            string linkToLogin1 = serverUrl1 + fileName1 + RestOfUrl;
            Response.Redirect(linkToLogin1);
        }

        /// <summary>
        /// Runs before load so the footer controls hold localized text; each text falls back to the
        /// given English string when no resource entry exists.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
              prgFooterMsg.InnerText = S._S( "To learn more about our innovative IT Service Management solutions, visit our website at");
              prgCopyright.InnerText = S._S( "Copyright © 2005-2016 HEAT Software USA Inc. All rights reserved.");
              lnkPolicy.InnerText = S._S( "Privacy Policy");
              lnkTerms.InnerText = S._S( "Legal Terms and Notices");
         }


        protected void Page_Load(object sender, EventArgs e)
        {
            // The checks below read request items, so they must come after DoAuth.
            SecurityController.DoAuth(Context, false, null);
            if (IsAuthorized && IsAvailable && AppUser != null && AppRoleApplied)
            {
                RedirectTo();
            }
        }

        public string GetServerURL()
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
            string relativePath = UrlResolver.ResolveUrl(httpContext.Request, "~/");
            return UrlResolver.ResolveServerUrl(httpContext.Request, relativePath);
        }

        #endregion

        /// <summary>
        /// Returns SaaSIntroInner.aspx when tenant ids are required in URLs but none was resolved
        /// from the path. Otherwise it returns SaaSLogin.aspx with the incoming query kept, or with
        /// adminui=1 when there is no query and the referrer contains /adminui/ in any letter case.
        /// </summary>
        public string GetInnerPageURL()
        {
            bool appIdByPath = false;
            // Only a bool item counts; a missing item or one of another type leaves appIdByPath
            // false.
            if (Context.Items.Contains(ContextConst.AppIdByPath) && (Context.Items[ContextConst.AppIdByPath] is bool))
            {
                appIdByPath = (bool)Context.Items[ContextConst.AppIdByPath];
            }
            if (GlobalSettings.RequireTenantIdInURL && !appIdByPath)
            {
                return "SaaSIntroInner.aspx";
            }
            
            string fileName = "SaaSLogin.aspx";
            bool comefromadminui = false;
            if (Request.UrlReferrer != null)
            {
                comefromadminui = Request.UrlReferrer.ToString().ToLower().Contains("/adminui/");
            }

            if (!string.IsNullOrEmpty(Request.Url.Query))
            {
                var query = HttpUtility.ParseQueryString(Request.Url.Query);
                fileName = fileName + "?" + query;
            }
            else if (comefromadminui)
            {
                fileName = fileName + "?adminui=1"; 
            }

            return fileName;
        }
    }
}
