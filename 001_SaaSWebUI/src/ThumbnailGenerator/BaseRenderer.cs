/*
 * An abstract ASP.NET page that authenticates each request before subclasses use the session. On
 * load it first tries the sid entry already present in Context.Items. If that fails, it reads a
 * base64 sid from the posted form or the query string, turns it into a sid cookie on both request
 * and response, and runs the cookie check again. The page then exposes session details read from
 * Context.Items, and assertion helpers that throw a plain Exception when the application,
 * authentication or role is missing.
 */
using HEAT.ServiceHelpers.Security;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Web;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using static DataLayer.QuerySyntax;
using DataLayer.Security;
using System.Security.Cryptography;
using DataLayer.DWTranslation;
using MetaDataDefinitionLib;
using Field = DataLayer.QuerySyntax.Field;
using System.Linq;
using DataLayer.DataTypes;

namespace SaaS.WebUI.ThumbnailGenerator
{
    public abstract class BaseRenderer : Page
    {
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Returns true only when Context.Items holds a sid entry and both DoAuth and SessionAssert
        /// finish without throwing. Any exception becomes false, and it is logged only when an
        /// application id is present.
        /// </summary>
        private bool CookieBasedAuthorization()
        {
            if(Context.Items.Contains(ContextConst.SidCookie))
            {
                try
                {
                    SaaS.WebUI.Services.SecurityController.DoAuth(Context, false);
                    // SessionAssert checks the session token and role entries in Context.Items, so
                    // a DoAuth call that leaves them empty still ends in false here.
                    this.SessionAssert();
                    return true;
                }
                catch (Exception)
                {
                    var applicationId = (string)Context.Items[ContextConst.ApplicationId];
                    if (!string.IsNullOrEmpty(applicationId))
                    {
                        // A new exception is logged, so the caught exception's message and stack
                        // are not passed to the logger.
                        _logger.LogError(ErrorCode.HideDependentCTWEXC.ToString(), SubSystemID.SERVICE, LoggingContext.FromParameters(applicationId), new Exception("Thumb Generator Exception"));
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// For the HTTP Post method, sid will be available in Page.Request.Form. Otherwise sid cookie is either in Page.Request.QueryString or
        /// browser cookies (map-page cookies can't be used because sid doesn't exist there yet).
        /// </summary>
        private void UrlBasedAuthorization()
        {
            NameValueCollection nvc;
            // The comparison is exact and case-sensitive, so only "POST" selects the form values.
            if (Request.RequestType == "POST")
                nvc = Request.Form;
            else
                nvc = Request.QueryString;
            if (nvc[ContextConst.SidCookie] != null)
            {
                var context = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
                // The sid value is base64-decoded to UTF-8 text, and the cookie is scoped to the
                // application root resolved from "~/".
                HttpCookie cookie = SaaS.WebUI.Context.ContextConverter.Convert(SecurityHelper.CreateSidCookie(DecodeBase64(nvc[ContextConst.SidCookie]), 
                    UrlResolver.ResolveUrl(context.Request, "~/")));
                // Adding the cookie to Request lets this request see it, and adding it to Response
                // sends it to the browser for later requests.
                Request.Cookies.Add(cookie);
                Response.Cookies.Add(cookie);
            }
            // This runs even when neither the form nor the query string held a sid.
            this.CookieBasedAuthorization();
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // URL-based authorization is used only when the cookie-based attempt returns false.
            if (!this.CookieBasedAuthorization())
                this.UrlBasedAuthorization();
        }

        /// <summary>
        /// Null or empty input gives an empty string. Otherwise Convert.FromBase64String throws
        /// FormatException on malformed input. Invalid UTF-8 bytes become replacement characters
        /// rather than an error, for example "YWJj" decodes to "abc".
        /// </summary>
        public string DecodeBase64(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            else
            {
                Decoder utf8Decoder = new UTF8Encoding().GetDecoder();
                byte[] todecode_byte = Convert.FromBase64String(value);
                int charCount = utf8Decoder.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decoder.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                return new String(decoded_char);
            }
        }

        /// <summary>
        /// Because this is always true, IsConnected is also true and AppAssert never throws.
        /// </summary>
        public bool IsAvailable
        {
            get { return true;}
        }

        public bool IsAuthorized
        {
            get { return Context.Items[ContextConst.SessionToken] != null; }
        }

        public bool IsConnected
        {
            get { return this.IsAvailable; }
        }

        public bool AppAware
        {
            // Returns false when the entry is absent. A stored value that is not a bool makes the
            // cast throw.
            get { return Context.Items[ContextConst.AppAware] != null && (bool)Context.Items[ContextConst.AppAware]; }
        }

        public bool AppRoleApplied
        {
            // True only for a non-null, non-empty role string.
            get { return Context.Items[ContextConst.SessionRole] != null && ((string)Context.Items[ContextConst.SessionRole]).Length > 0; }
        }

        public string AppRole
        {
            get
            {
                if (Context.Items[ContextConst.SessionRole] == null)
                    return "";
                return (string)Context.Items[ContextConst.SessionRole];
            }
        }

        public string AppUser
        {
            get
            {
                if (Context.Items[ContextConst.SessionUser] == null)
                    return "";
                return (string)Context.Items[ContextConst.SessionUser];
            }
        }

        public string ApplicationId
        {
            // Returns null when no application id was stored.
            get { return (string)Context.Items[ContextConst.ApplicationId]; }
        }

        /// <summary>
        /// Note that this can be "wrong" in the context of web services, 
        /// but available only due to cookies (populated by map-page).
        /// </summary>
        public string AppPath
        {
            get
            {
                var context = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
                // Falls back to the resolved application root when no application path entry
                // exists.
                return (string)Context.Items[ContextConst.ApplicationPath]??UrlResolver.ResolveUrl(context.Request, "~/");
            }
        }

        public string LanguageId
        {
            // Uses the culture name, for example "en-US". The invariant culture yields "".
            get { return Thread.CurrentThread.CurrentCulture.Name; }
        }

        public string LanguagePack
        {
            get
            {
                var current = new CurrentRequest(SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current).Request);
                return current.SessionContext.LanguagePack();
            }
        }

        public DataLayer.SessionPerks SessionPerks
        {
            get{
                    // Defaults to SessionPerks.None when nothing was stored.
                    if (Context.Items[ContextConst.SessionPerks] == null)
                        return DataLayer.SessionPerks.None;
                    return (DataLayer.SessionPerks)Context.Items[ContextConst.SessionPerks];
               }
        }

        public List<HttpCookie> SendCookies
        {
            // Null when no list was stored under this key.
            get { return (List<HttpCookie>)Context.Items["_SEND_COOKIES_"]; }
        }

        public SessionContext SessionContext
        {
            get { return (SessionContext)Context.Items[ContextConst.SessionContext]; }    
        }

        public bool AppAttached
        {
            get { return Context.Items[ContextConst.AppAvailable] != null; }
        }

        protected void AppAssert()
        {
            if (!IsAvailable)
                throw new Exception();
        }

        protected void AuthAssert() 
        {
            AppAssert();
            if (IsAuthorized)
                return;

            // The failure reason is removed before throwing, so a later check in the same request
            // does not see it again.
            if (Context.Items[ContextConst.SessionAuthFailedReason] != null)
            {
                Context.Items.Remove(ContextConst.SessionAuthFailedReason);
                throw new Exception();
            }
            throw new Exception();
        }

        /// <summary>
        /// Checks run in order: application, then authentication, then a non-empty role.
        /// </summary>
        protected void SessionAssert()
        {
            AppAssert();
            AuthAssert();
            if (!AppRoleApplied) 
                throw new Exception();
        }

        protected void AdminRightsAssert()
        {
            if (!Authorization.CanRunAdminTool(SessionContext))
                throw new Exception();
        }

        public string Version()
        {
            // Appends "av" to the build version string.
            return Management.ManagementUtils.GetBuildVersion() + "av";
        }

        public abstract string IncludeDefinitions();
    }
}
