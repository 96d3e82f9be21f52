/*
 * Runs a multi-step login page for a multi-tenant web application. It checks a user name and
 * password against an application ID, which comes either from a dropdown or from the URL path. It
 * then lets the user pick a role and sends the browser to the application root, the admin UI or
 * the self-service UI. Page_Load either handles a cross-page post from another login form or
 * prepares the form from cookies, query options and the session values found in Context.Items.
 * Button handlers then move the page between the steps kept in _pageMode. PerformLogin carries the
 * login itself, RedirectToExternalLoginPage takes over when external sign-in is needed, and
 * SetError collects every error into ErrorMessage.
 */
using HEAT.Legacy.Authentication.Sso;
using System;
using System.Net;
using System.ServiceModel;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Collections.Specialized;
using DataLayer;
using DataLayer.Security;
using HEAT.ServiceHelpers.Security;
using HEAT.WebUI;
using HEAT.WebUI.Security.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServiceManager.Logging;
using ServiceManager.Platform.Shared;
using AppServer.Common;
using System.Threading;
using System.Web.Services.Protocols;
using HEAT.UI.Localization.Extensions;
using ServiceManager.Shared.Platform;
using SaaS.WebUI.Services;
using ServiceManager.Shared;
using SaaS.WebUI.Account;
using SaaS.WebUI.Management;
using SaaS.WebUI.Context;
using HEAT.WebUI.ScriptsOptimizeStrategies;
using HEAT.ServiceHelpers;

using Microsoft.AspNetCore.Http;
using System.Security.Policy;
using System.Web.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using CentralConfig.Global;
using DataLayer.Security.Sso;
using DataLayer.Security.ChangePassword;
using Ninject;
using HEAT.ProxyForLegacyWebUI;
using HEAT.TenantUI.Models.ExternalAuthentication;
using Authorization = global::DataLayer.Security.Authorization;

namespace SaaS.WebUI
{
    public partial class SaaSLogin : System.Web.UI.Page
    {
        /// <summary>
        /// Set true in Page_Load only when global settings require the tenant in the URL and the
        /// request was resolved by path. While it is true, the dropdown is hidden and
        /// CurrentTenantID returns contextTenantID.
        /// </summary>
        private bool hideAppList;
        /// <summary>
        /// Holds the current step for this request only. It is not kept in view state, so each
        /// request starts from the enum's default, and handlers set it before rendering through
        /// PageMode and FrameTitle.
        /// </summary>
        private PageMode _pageMode;
        /// <summary>
        /// Static, so one logger instance is shared by all requests that use this page class.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// Filled from Context.Items only when hideAppList is set; otherwise it stays an empty
        /// string and is not consulted.
        /// </summary>
        private string contextTenantID = "";
        /// <summary>
        /// Resolved from the shared Ninject kernel in the constructor, so each page instance gets
        /// its own resolved service.
        /// </summary>
        HEAT.WebUI.IAccountService _accountService;
        /// <summary>
        /// Removed from the query string before redirecting after role selection, so the target
        /// page does not receive it again.
        /// </summary>
        private const string QUERYPARAM_ROLE = "role";
        /// <summary>
        /// Shown as an error on a first (non-postback) load, and stripped from every redirect URL
        /// built here.
        /// </summary>
        private const string QUERYPARAM_MESSAGE = "message";
        /// <summary>
        /// Names an external sign-in provider. When it is present, Page_Load skips the user-name
        /// focus step and may redirect straight to that provider.
        /// </summary>
        private const string QUERYPARAM_PROVIDERNAME = "providerName";

        public SaaSLogin()
        {
            // ASP.NET creates one page object per request, so this resolution runs once per
            // request.
            this._accountService = NinjectUtils.Kernel.Get<IAccountService>();
        }

        /// <summary>
        /// Chooses the tenant for each login, recovery and provider step. Example: when the list is
        /// shown with "t1" selected, it returns "t1"; when hideAppList is true, it returns the
        /// tenant taken from the URL instead.
        /// </summary>
        private string CurrentTenantID()
        {
            if (hideAppList == false)                
                return applicationListCmb.SelectedValue;
            else                            
                return contextTenantID;            
        }

        /// <summary>
        /// Runs on each request, postbacks included, because these texts are plain control
        /// properties assigned in code rather than kept from an earlier request.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            var context = ContextConverter.Convert(System.Web.HttpContext.Current);
            userNameLbl.InnerText = S._S("User Name", context);
            userNameTxt.ToolTip = S._S("Enter user name", context);
            orLbl.InnerText = S._S("Or", context);
            emailLbl.InnerText = S._S("E-Mail", context);
            emailTxt.ToolTip = S._S("or enter user e-mail");
            tempPwdLbl.InnerText = S._S("Temp Password");
            tempPwdText.ToolTip = S._S("Enter one time password you've got in the letter");
            oldPwdLbl.InnerText = S._S("Old Password");
            oldPwdText.ToolTip = S._S("Enter your old password");
            newPwdLbl.InnerText = S._S("New Password");
            newPwdText.ToolTip = S._S("Enter your new password");
            pwdLbl.InnerText = S._S("Password");
            pwdTxt.ToolTip = S._S("Enter password");
            confirmPwdLbl.InnerText = S._S("Confirm Password");
            ConfrimPwdTxt.ToolTip = S._S("Confirm your new password");
            applicationIdLbl.InnerText = S._S("Application");
            SaaSLoginBtn.Text = S._S("Login");
            lnkForget.Text = S._S("Forgot password?");
            SaaSContinueBtn.Text = S._S("Continue");
            SaaSSubmitBtn.Text = S._S("Submit");
            lnkBack.Text = S._S("Return to login screen");
            SaaSChangeForgottenPassword.Text = S._S("Submit");
            SaaSChangeExpiredPassword.Text = S._S("Submit");
        }

        /// <summary>
        /// Builds the page for a first load, restores role or session state, wires external sign-in
        /// links, and turns any failure into ErrorMessage instead of letting it escape.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // A cross-page post from another form carries its credentials in that page's controls.
            // They are read by control ID and used for an immediate login, and the rest of setup
            // is skipped. The casts assume the posting page has exactly these controls.
            if (Page.PreviousPage != null)
            {
                var username = ((TextBox)Page.PreviousPage.FindControl("alpuname")).Text;
                var password = ((TextBox)Page.PreviousPage.FindControl("alppwd")).Text;
                var tenantId = ((TextBox)Page.PreviousPage.FindControl("tenantid")).Text;
                var offset = ((HiddenField)Page.PreviousPage.FindControl("ClientTimeOffset")).Value;
                var timezonename = ((HiddenField)Page.PreviousPage.FindControl("TimezoneName")).Value;

                PerformLogin(tenantId, username, password, offset, timezonename);

                return;
            }

            // Adds a P3P compact-policy header to each response that is not a cross-page post.
            System.Web.HttpContext.Current.Response.AddHeader("p3p", "CP=\"IDC DSP COR ADM DEVi TAIi PSA PSD IVAi IVDi CONi HIS OUR IND CNT\"");

            bool tenantRequiresAuthenticationByPath = false;
           

            // The path flag is trusted only when it is actually stored as a bool; any other value
            // leaves it false.
            if (Context.Items.Contains(ContextConst.AppIdByPath) && Context.Items[ContextConst.AppIdByPath] is bool)
                tenantRequiresAuthenticationByPath = (bool)Context.Items[ContextConst.AppIdByPath];

            // Both conditions must hold; the tenant then comes from the ApplicationId item and the
            // dropdown is not used.
            if (GlobalSettings.RequireTenantIdInURL & tenantRequiresAuthenticationByPath)
            {
                hideAppList = true;
                contextTenantID = Context.Items[ContextConst.ApplicationId] as string;
            }

            // Cleared first so that SetError and the HTTPS warning below start from an empty
            // message for this request.
            ErrorMessage = "";
            try
            {
                // Everything inside runs only on the initial GET. Postbacks rely on the controls'
                // own state and the button handlers.
                if (!IsPostBack)
                {
                    // When the pipeline has placed outgoing cookies in Context.Items, the
                    // refererURL query value is stored as a referrer cookie on a converted copy of
                    // the list. AddHttpCookies then merges that copy back into the original list.
                    if (SendCookies != null)
                    {
                        List<DataLayer.HttpCookie> sentCookies = SaaS.WebUI.Context.ContextConverter.Convert(SendCookies);
                        CookieController.AddCookie(sentCookies, ContextConst.ReferrerUrlCookie, Request.QueryString["refererURL"], null);
                        AddHttpCookies(SendCookies, sentCookies);
                    }

                    // Styling options from the query string are copied into hidden fields so they
                    // survive postbacks.
                    HiddenBackground.Value = Request.QueryString["bg"];
                    HiddenFontColor.Value = Request.QueryString["fc"];
                    HiddenFontFamily.Value = Request.QueryString["ff"];
                    HiddenFontPX.Value = Request.QueryString["fp"];

                    // Runs before the IsAuthorized and AppUser checks below, both of which read
                    // their values from Context.Items.
                    SecurityController.DoAuth(Context);

                    // Becomes true when an existing session was handled, either by selecting a
                    // role or by showing the role list. In that case the normal login-form setup
                    // below is skipped.
                    var bLoggedInOnly = false;

                    if (IsAuthorized && IsAvailable && AppUser != null)
                    {
                        string sRole;
                        // Precedence: a role named in the URL wins; otherwise the role list is
                        // shown if no role is applied yet; otherwise the current session role is
                        // reused.
                        if (SessionController.TryGetRoleFromUrl(new HttpContextWrapper(Context), out sRole))
                        {
                            DoAfterSelectRole(sRole);
                            bLoggedInOnly = true;
                        }
                        else if (!AppRoleApplied)
                        {
                            try
                            {
                                PopulateRoleGrid();
                                bLoggedInOnly = true;
                            }
                            catch (NoRoleException noRole)
                            {
                                // A user without roles falls back to the login form with the login
                                // ID prefilled and the error shown.
                                userNameTxt.Text = SessionContext.LoginID();
                                bLoggedInOnly = false;
                                SetError(noRole.Message);
                            }
                        }
                        else
                        {
                            DoAfterSelectRole(SessionContext.CurrentRole());
                            bLoggedInOnly = true;
                        }
                    }

                    if (bLoggedInOnly == false)
                    {
                        // LoginInfo supplies the applications the user may pick, the requested
                        // ApplicationId and whether the tenant was fixed by path.
                        var loginInfo = SessionController.GetLoginInfo(AppUser, ApplicationId, Context);

                        if (hideAppList == false)
                        {
                            // Binds Name as the submitted value and DisplayName as the visible
                            // text; CurrentTenantID reads the value.
                            applicationListCmb.DataSource = ConvertApplicationIds(loginInfo);
                            applicationListCmb.DataTextField = "DisplayName";
                            applicationListCmb.DataValueField = "Name";
                            applicationListCmb.DataBind();
                        }
                        else
                        {
                            applicationListCmb.Visible = false;
                        }
                        
                        // With a path-fixed tenant, the list is locked and the forgot-password
                        // link follows that tenant's setting. Otherwise the link is shown when any
                        // listed application allows password recovery.
                        if (loginInfo.ByPath)
                        {
                            applicationListCmb.Enabled = false;
                            SetForgetLinkVisibility();
                        }
                        else
                        {
                            SetMultiTenantForgetLinkVisibility(loginInfo.Applications);
                        }

                        var context = ContextConverter.Convert(System.Web.HttpContext.Current);
                        // The application chosen at the last login is remembered in a
                        // user-settings cookie and preselected here.
                        string appIDFromCookie = AccountService.GetUserSettings(context.Request.Cookies, ContextConst.AppId);
                        if (hideAppList == false && !String.IsNullOrEmpty(appIDFromCookie))
                        {
                            applicationListCmb.SelectedValue = appIDFromCookie;
                        }

                        // Only without a provider request: a remembered user name is prefilled and
                        // focus moves to the password; otherwise the user-name box gets focus.
                        if (String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString[QUERYPARAM_PROVIDERNAME]))
                        {
                            string userNameFromCookie = AccountService.GetUserSettings(context.Request.Cookies, ContextConst.UserName);
                            if (String.IsNullOrEmpty(userNameFromCookie))
                            {
                                userNameTxt.Focus();
                            }
                            else
                            {
                                userNameTxt.Text = userNameFromCookie;
                                pwdTxt.Focus();
                            }
                        }

                        // A message passed in the query string, for example by a redirect back to
                        // this page, is shown as an error.
                        string message = Request.QueryString[QUERYPARAM_MESSAGE];
                        if (message != null)
                        {
                            SetError(message);
                        }
                    }
                }

                // Runs on postbacks too. The provider links are dynamic controls and must be
                // recreated on each request for their Command event to fire.
                if (tenantRequiresAuthenticationByPath)
                {
                    var requestedProvider = System.Web.HttpContext.Current.Request.QueryString[QUERYPARAM_PROVIDERNAME];
                    var externalAuthProviders = GetExternalProviders();
                    var externalProviderNames = externalAuthProviders.Select(p => p.Key);
                    if (String.IsNullOrEmpty(requestedProvider))
                    {
                        // A default provider is chosen only when NoDefaultProvider is absent,
                        // fails to parse, or parses as false. Example: "true" suppresses the
                        // default; "yes" fails to parse, so the default is still used.
                        string noDefaultProviderOption = System.Web.HttpContext.Current.Request.QueryString["NoDefaultProvider"];
                        bool noDefaultProvider;
                        if ((String.IsNullOrEmpty(noDefaultProviderOption) || !Boolean.TryParse(noDefaultProviderOption, out noDefaultProvider) || !noDefaultProvider))
                        {
                            // FirstOrDefault on key/value pairs returns a pair with a null key
                            // when no provider is flagged, which the following check rejects.
                            var idpProvider = externalAuthProviders.FirstOrDefault(p => p.Value);
                            if (idpProvider.Key != null && idpProvider.Value)
                            {
                                requestedProvider = idpProvider.Key;
                            }
                        }
                    }

                    // An unauthenticated visitor whose requested provider matches a configured
                    // name, ignoring case, is sent to that provider at once, keeping the current
                    // query string.
                    if (!IsAuthorized && externalProviderNames.Contains(requestedProvider, StringComparer.OrdinalIgnoreCase))
                    {
                        userNameTxt.Text = "";
                        var ssoLogin = new SsoLogin(null, requestedProvider);
                        RedirectToExternalLoginPage(ssoLogin, true, System.Web.HttpContext.Current.Request.Url.Query);
                    }
                    else if (externalProviderNames.Any())
                    {
                        // Otherwise, each configured provider gets a sign-in link inside the
                        // panel.
                        ExternalProvidersPanel.CssClass = "x-frs-externalAuthLinks-block";

                        foreach (var providerName in externalProviderNames)
                            AddExternalProviderLink(providerName);
                    }
                }

                // When secure cookies are enabled, a request reaching the page over plain http
                // gets a warning appended and is logged. If the client URL cannot be resolved, the
                // check is treated as not-http.
                if (Global.SecureCookies)
                {
                    bool IsHTTPConnection = false;
                    var context = ContextConverter.Convert(System.Web.HttpContext.Current);

                    try
                    {
                        IsHTTPConnection = String.Compare("http", UrlResolver.GetClientRequestUrl(context.Request).Scheme, true) == 0;
                    }
                    catch (InvalidOperationException)
                    {

                    }

                    if (IsHTTPConnection)
                    {
                        ErrorMessage += S._S("The application is accessible via HTTPS protocol only.");
                        _logger.LogWarn( SubSystemID.Authentication, LoggingContext.FromHttpContext(context, userNameTxt.Text, string.Empty), new Exception("Attempt to access the application via http://. The application is accessible via HTTPS protocol only."), Context.Request.UserHostAddress);
                    }

                }
            }
            catch (ThreadAbortException)
            {
                // Rethrown so that a Response.Redirect, which aborts the thread, is not reported
                // as a login error.
                throw;
            }
            catch (SoapException se)
            {
                // Shortens SOAP faults to their first line without the type prefix. Example:
                // "System.Web.Services.Protocols.SoapException: Server was unable...\n   at ..."
                // becomes " Server was unable...".
                string msg = se.Message;
                string prefix = se.GetType().FullName + ":";
                if (msg.StartsWith(prefix))
                {
                    msg = msg.Substring(prefix.Length);
                }
                // Requiring n > 0 keeps a message that starts with a newline from being cut to an
                // empty string.
                int n = msg.IndexOf("\n");
                if (n > 0)
                {
                    msg = msg.Substring(0, n);
                }
                SetError(msg);
            }
            catch (Exception exc)
            {
                SetError(exc.Message);
            }
        }

        /// <summary>
        /// Merges cookies edited through the DataLayer copy back into the outgoing list. Example:
        /// the original list holds X=a and the edited copy holds X=b; after AddRange the list is
        /// [X=a, X=b], and X=a is removed because its value differs. The loop walks a snapshot,
        /// because removing items from a list while enumerating it throws.
        /// </summary>
        private void AddHttpCookies(List<System.Web.HttpCookie> httpCookies, List<DataLayer.HttpCookie> datalayerCookies)
        {
            httpCookies.AddRange(ContextConverter.Convert(datalayerCookies));

            foreach (var httpCookie in httpCookies.ToList())
            {
                var correspondingDatalayerCookie = datalayerCookies.Find(x => x.Name == httpCookie.Name);
                if (httpCookie.Value != correspondingDatalayerCookie.Value)
                {
                    httpCookies.Remove(httpCookie);
                }
            }
        }

        private void SetForgetLinkVisibility()
        {
            // With a single tenant, visibility depends only on that tenant's password-recovery
            // setting.
            lnkForget.Visible = SecurityController.IsForgotPasswordAllowed(CurrentTenantID());
        }

        private void SetMultiTenantForgetLinkVisibility(ArrayList Applications)
        {
            bool bPasswordForgetVisible = false;
            foreach (var alApp in Applications)
            {
                // Each entry is a string array whose first element is the application ID. Once one
                // application allows recovery, the short-circuit skips further checks.
                bPasswordForgetVisible = bPasswordForgetVisible || SecurityController.IsForgotPasswordAllowed((alApp as string[])[0]);
            }
            lnkForget.Visible = bPasswordForgetVisible;
        }

        /// <summary>
        /// Private signal from PopulateRoleGrid to Page_Load that the user has no roles, so the
        /// login form is shown instead of a role list.
        /// </summary>
        class NoRoleException : Exception
        {
            public NoRoleException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Prepares the role-selection step. If the session already has a role, it only redirects
        /// to the new UI when that role enables it, and otherwise returns without binding.
        /// </summary>
        private void PopulateRoleGrid()
        {
            IList<RoleDataNameDisplayPair> roleList = Authorization.GetCurrentUserRolewithURL(SessionContext);
            // An empty role list cannot be shown or preselected, so it becomes a NoRoleException
            // for the caller to handle.
            if (!roleList.Any())
            {
                throw new NoRoleException(S._S("No role found for the user!"));
            }

            //if user has a role setting from last time login, will jump to go to page directly
            if ((String.IsNullOrEmpty(this.SessionContext.CurrentRole()) == false))
            {
                RoleDataNameDisplayPair curRole = roleList.First(r => r.Name == this.SessionContext.CurrentRole());
                if ((curRole != null) && (curRole.EnableNewUI))
                    RedirectToNewUI();
                return;
            }

            int index;
            // The returned index points at the role used last time, or at row 0.
            DataTable rolegridDt = ConvertRoleList(roleList, out index);

            this.RoleGrid.DataSource = rolegridDt;
            this.RoleGrid.DataBind();

            // Switches the page to role selection and makes Enter trigger the Continue button.
            _pageMode = PageMode.SelectRole;
            
            wrapperPanel.DefaultButton = SaaSContinueBtn.ID;
            // Preselects a role by storing the RoleId column of the chosen row; Continue and
            // double-click both read this hidden field. The list is non-empty here, so the index
            // is valid.
            SelectedRoleId.Value = rolegridDt.Rows[index][0].ToString();
        }

        /// <summary>
        /// Gets the page title for the Login original look and feel.
        /// </summary>
        public string FrameTitle
        {
            // Login and Redirecting fall to the default branch and get an empty title.
            get
            {
                switch (PageMode)
                {
                    case PageMode.SelectRole:
                        return "Select a role";
                    case PageMode.ForgetPassword:
                        return "Password Recovery";
                    case PageMode.ChangeForgotten:
                        return "Reset Password";
                    case PageMode.ChangeExpired:
                        return "Reset Expired Password";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Reset at the start of Page_Load and written through SetError; the HTTPS check appends to
        /// it instead.
        /// </summary>
        public string ErrorMessage { get; set; }


        //this method repackage RoleList into a Gridview supported data table, 
        //it returns datatable and the index of user's last used role
        private DataTable ConvertRoleList(IEnumerable<RoleDataNameDisplayPair> roleList, out int selectedIndex)
        {
            // Builds the role table and finds the last used role. Example: roles A, B, C with
            // cookie value "B" give rows A, B, C and selectedIndex 1; with no cookie match the
            // index stays 0.
            selectedIndex = 0;
            string lastSelectedRole = AccountService.GetUserSettings(ContextConverter.Convert(System.Web.HttpContext.Current).Request.Cookies,ContextConst.RoleName);
            DataTable t = new DataTable();
            t.Columns.Add("RoleId");
            t.Columns.Add("DisplayName");
            // RedirectToSS holds each role's EnableNewUI flag.
            t.Columns.Add("RedirectToSS");


            foreach (RoleDataNameDisplayPair thisRole in roleList)
            {
                t.Rows.Add(thisRole.Name, thisRole.DisplayName, thisRole.EnableNewUI);
                if (object.Equals(thisRole.Name, lastSelectedRole))
                    selectedIndex = t.Rows.Count - 1;
            }
            return t;
        }

        private DataTable ConvertApplicationIds(LoginInfo li)
        {
            // Builds Name/DisplayName rows from the string arrays in LoginInfo, where index 0 is
            // the application ID and index 1 is its display text.
            DataTable t = new DataTable();

            t.Columns.Add("Name");
            t.Columns.Add("DisplayName");

            // If ByPath is true then only one Application ID 
            // is in the list and it's the one in the Url.

            if (li.ByPath)
            {
                // Example: ByPath with ApplicationId "t2" and applications t1, t2 yields only the
                // t2 row. If no entry matches, the loop ends and the full list below is returned
                // instead.
                foreach (string[] tentry in li.Applications)
                {
                    if (li.ByPath && li.ApplicationId == tentry[0])
                    {
                        t.Rows.Add(tentry[0], tentry[1]);
                        return t;
                    }
                }
            }

            foreach (string[] tentry in li.Applications)
            {
                t.Rows.Add(tentry[0], tentry[1]);
            }

            return t;
        }

        public PageMode PageMode { get { return _pageMode; } }

        public bool HideAppList { get { return hideAppList; } }

        /// <summary>
        /// Without a stored session key, returns the session context the pipeline placed in
        /// Context.Items. Otherwise it parses the key from the hidden field, loads that session for
        /// the current tenant, and wraps it around the request's context.
        /// </summary>
        public SessionContext SessionContext
        {
            get
            {
                if (String.IsNullOrEmpty(hdnSessionKey.Value))
                    return (SessionContext)Context.Items[ContextConst.SessionContext];

                SessionKey S = SessionKey.Parse(hdnSessionKey.Value);
                return new SessionContext(SessionInfo.Get((String)CurrentTenantID(), S.SessionID), (SessionContext)Context.Items[ContextConst.SessionContext]);
            }
        }

        /// <summary>
        /// A role counts as applied only when the SessionRole item is a non-empty string.
        /// </summary>
        public bool AppRoleApplied
        {
            get
            {
                if (Context.Items[ContextConst.SessionRole] == null)
                    return false;

                return ((string)Context.Items[ContextConst.SessionRole]).Length > 0;
            }
        }

        public bool IsAvailable
        {
            get
            {
                // Returns true unconditionally, so AppAssert as written passes and AuthAssert
                // depends only on IsAuthorized.
                return true;
            }
        }

        public bool IsAuthorized
        {
            get
            {
                // A request counts as authorized whenever a session token item is present,
                // whatever its value.
                return Context.Items[ContextConst.SessionToken] != null;
            }
        }

        protected void AppAssert()
        {
            if (!IsAvailable)
                throw new Exception("Application is not available, try to connect later !");
        }

        /// <summary>
        /// Guards role selection; throws when no session token is present, and the callers turn
        /// that into an error message.
        /// </summary>
        protected void AuthAssert()
        {
            AppAssert();
            if (!IsAuthorized)
                throw new Exception("User session is not found!");
        }

        public string AppPath
        {
            get
            {
                var context = ContextConverter.Convert(System.Web.HttpContext.Current);
                // Prefers the application path given by the pipeline and falls back to the
                // resolved site root.
                return (string)Context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(context.Request, "~/");
            }
        }

        public List<System.Web.HttpCookie> SendCookies
        {
            get
            {
                // May be null when the pipeline stored no cookie list; Page_Load checks for this
                // before use.
                return (List<System.Web.HttpCookie>)Context.Items["_SEND_COOKIES_"];
            }
        }

        public string AppUser
        {
            get
            {
                // Maps a missing user to an empty string, so callers never see null.
                return (Context.Items[ContextConst.SessionUser] == null) ? "" : (string)Context.Items[ContextConst.SessionUser];
            }
        }

        public string ApplicationId
        {
            get { return (string)Context.Items[ContextConst.ApplicationId]; }
        }

        private void SelectRole(string sRole)
        {
            AuthAssert();
            // Applies the role to the current session using this page's SessionContext and request
            // context.
            SessionController.SelectRole(sRole, SessionContext, Context);
        }

        /// <summary>
        /// Gives each data row client-side handlers keyed by its row index, and stores the RoleId
        /// (column 0) in the row's name attribute.
        /// </summary>
        protected void RoleGrid_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // only for data rows
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                e.Row.Attributes.Add("onmouseout", "onMouseOut(" + e.Row.RowIndex.ToString() + ");");
                e.Row.Attributes.Add("onmouseover", "onMouseOver(" + e.Row.RowIndex.ToString() + ");");
                e.Row.Attributes.Add("style", "cursor:pointer;");
                e.Row.Attributes.Add("id", "rolerow" + e.Row.RowIndex.ToString());
                e.Row.Attributes.Add("name", ((DataRowView)e.Row.DataItem).Row[0].ToString());
                e.Row.TabIndex = -1;
                e.Row.Attributes["onclick"] = string.Format("javascript:SelectRow(this, {0});", e.Row.RowIndex);
                e.Row.Attributes["onkeydown"] = "javascript:return SelectSibling(event);";
                e.Row.Attributes["onselectstart"] = "javascript:return false;";

                // Double-clicking a row runs the postback of the link button in the fourth cell,
                // so the server receives it as a row command.
                LinkButton lb = (LinkButton)e.Row.Cells[3].Controls[0];
                string ldbPostBackRef = ClientScript.GetPostBackClientHyperlink(lb, "");
                e.Row.Attributes["ondblclick"] = ldbPostBackRef;
            }
        }

        protected void RoleGrid_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            // The role comes from the SelectedRoleId hidden field, not from the command argument.
            if (e.CommandName == "DoubleClick")
            {
                string sRoleID = SelectedRoleId.Value;
                DoAfterSelectRole(sRoleID);
            }
        }

        protected void UpdateUserSettingsCookie(string key, string value)
        {
            // Writes the setting into a converted copy of the outgoing cookie list.
            List<DataLayer.HttpCookie> sentCookies = ContextConverter.Convert(SendCookies);
            AccountService.UpdateUserSettings(key, value, sentCookies, null, null);
        }

        protected void SaaSLoginBtn_Click(object sender, EventArgs e)
        {
            // The password is HTML-decoded before use, while the time offset and zone come from
            // hidden fields.
            PerformLogin(CurrentTenantID(), userNameTxt.Text, PreparePassword(pwdTxt.Text), ClientTimeOffset.Value, TimezoneName.Value);
        }

        /// <summary>
        /// Authenticates and then picks the next step. An expired password leads to a reset form;
        /// an assigned role is applied with a redirect; without a role, the role list is shown; SSO
        /// requirements redirect to the provider. Failures become error messages.
        /// </summary>
        private void PerformLogin(string appId, string username, string password, string tzOffSet, string timezoneName)
        {
            try
            {
                try
                {
                    bool passwordHasExpired;
                    // Cookies are converted for the auth call and converted back afterwards. This
                    // keeps cookies the call adds in the list the pipeline sends.
                    var sendCookies = ContextConverter.Convert((List<System.Web.HttpCookie>)Context.Items["_SEND_COOKIES_"]);
                    var authStatus = SessionController.AuthorizeForUI(
                        username,
                        password,
                        appId,
                        Convert.ToInt32(tzOffSet),
                        timezoneName,
                        Context,
                        sendCookies,
                        (string)Context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(ContextConverter.Convert(System.Web.HttpContext.Current).Request, "~/"),
                        out passwordHasExpired
                    );
                    ((List<System.Web.HttpCookie>)Context.Items["_SEND_COOKIES_"]).AddRange(ContextConverter.Convert(sendCookies));

                    // Stores null instead of an ID when the tenant came from the path, so the
                    // dropdown preselection applies only to list-based logins.
                    UpdateUserSettingsCookie(ContextConst.AppId, hideAppList ? null : appId);

                    // An authenticated user with an expired password goes to the reset form that
                    // takes a temporary password.
                    if (authStatus.Authenticated && passwordHasExpired)
                    {
                        _pageMode = PageMode.ChangeForgotten;
                        wrapperPanel.DefaultButton = SaaSChangeForgottenPassword.ID;
                    }
                    else if (authStatus.Authorized && !passwordHasExpired)
                    {
                        if (authStatus.RoleAssigned)
                        {
                            // The role assigned during authentication is applied directly, and the
                            // user is redirected to the admin or standard start page.
                            SessionController.SelectRole(authStatus.ActiveRole, SessionContext, Context, true);

                            bool isAdmin = SecurityAdministration.IsAdminRole(authStatus.ActiveRole);
                            RedirectUser(isAdmin);
                        }
                        else
                        {
                            PopulateRoleGrid();
                        }
                    }
                    else
                    {
                        SetError("Invalid UserName/Password");
                    }
                }
                catch (SsoAuthRequiredException ssoAuthEx)
                {
                    // The tenant demands external sign-in for this user; the redirect is not
                    // IdP-initiated.
                    RedirectToExternalLoginPage(ssoAuthEx.AuthInfo, false);
                }
            }
            catch (PasswordExpiredException pwdExpEx)
            {
                // This exception has its own form, which asks for the old password instead of a
                // temporary one.
                _pageMode = PageMode.ChangeExpired;
                wrapperPanel.DefaultButton = SaaSChangeExpiredPassword.ID;
                SetError(pwdExpEx.Message);
            }
            catch (Exception exc)
            {
                // When the user name came from the URL (the hidden flag is "1"), the error is
                // suppressed and only the password field gets focus.
                if (HiddenUserSuppliedFromUrl.Value != "1")
                {
                    SetError(exc.Message);
                }
                else
                {
                    pwdTxt.Focus();
                }
            }
        }

        protected void SaaSContinueBtn_Click(object sender, EventArgs e)
        {
            string sRoleID = SelectedRoleId.Value;
            DoAfterSelectRole(sRoleID);
        }

        /// <summary>
        /// Applies a chosen role only when an ID is given and the SID cookie is present. Session
        /// parameters are checked again first; any mismatch other than InvalidTimeZone sends the
        /// user back to the login form with the reason logged.
        /// </summary>
        private void DoAfterSelectRole(String id)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    if (SecurityHelper.GetSidCookie(ContextConverter.Convert(System.Web.HttpContext.Current)) != null)
                    {
                        //before selecting role we need to check user session parameters
                        //the only way we should do it there - the Login information stored in Cookies
                        ValidateSessionException exc = SecurityController.DoAuth(Context);
                        if (exc != null && exc.ExceptionReason != AuthenticationStatus.InvalidTimeZone) //because session removed for InvalidTimeZone exception
                        {
                            throw exc; //session parameters mismatch logout
                        }
                        SelectRole(id); 
                        // Only the exact, case-sensitive ID "Admin" is treated as an admin role
                        // here.
                        RedirectUser(id.Equals("Admin"));
                    }
                    else
                    {
                        _pageMode = PageMode.Login;
                        SetError("Please log in to access the application");
                    }
                }
                else
                {
                    SetError("Please select a role to begin");
                }
            }
            catch (ValidateSessionException vseException) //Workaround W6D13_03368410 issue. We need to logout, then login again
            {
                // Returns to the login step, shows the reason, and logs the role ID together with
                // the failure reason.
                _pageMode = PageMode.Login;
                SetError(vseException.Message);
                pwdTxt.Focus();

                var context = ContextConverter.Convert(System.Web.HttpContext.Current);
                _logger.LogWarn( SubSystemID.Authentication, LoggingContext.FromHttpContext(context), vseException, string.Format("Authentication failure after selecting role; id is {0}, reason is {1}.", id, vseException.ExceptionReason.ToString()));
            }
            catch (Exception exc)
            {
                SetError(exc.Message);
            }
        }

        /// <summary>
        /// Builds the start-page URL, keeping the other query options but not role or message, and
        /// redirects the parent window through a registered script. Example:
        /// "?role=R&amp;adminui=1&amp;x=5" for an admin goes to AdminUI/DefaultEx.aspx?x=5; for a
        /// non-admin it goes to Default.aspx?x=5.
        /// </summary>
        private void RedirectUser(bool isAdmin)
        {
            var context = ContextConverter.Convert(System.Web.HttpContext.Current);
            var appRoot = UrlResolver.ResolveUrl(context.Request, "~/");
            string otherQueryOptions = string.Empty;
            bool addAdminUIOption = false;

            if (!string.IsNullOrEmpty(Request.Url.Query))
            {
                var remainedOptions = RemoveQueryStringOptions(Request.Url.Query, new string[] { QUERYPARAM_ROLE, QUERYPARAM_MESSAGE });
                // The adminui option is removed in both cases; it only decides whether an admin
                // lands in the admin UI.
                if (!String.IsNullOrWhiteSpace(remainedOptions["adminui"]))
                {
                    addAdminUIOption = true;
                    remainedOptions.Remove("adminui");
                }

                if (remainedOptions.Count > 0)
                {
                    otherQueryOptions = String.Format("?{0}", remainedOptions.ToString());
                }
            }

            // Set before the script is registered so the page renders in its redirecting state.
            _pageMode = PageMode.Redirecting;

            if (addAdminUIOption && isAdmin)
            {
                ScriptManager.RegisterClientScriptBlock(SaaSContinueBtn, SaaSContinueBtn.GetType(), "Login", "window.parent.location.href=\"" + UrlResolver.ResolveServerUrl(context.Request, appRoot) + "AdminUI/DefaultEx.aspx" + otherQueryOptions + "\";", true);
            }
            else
            {
                ScriptManager.RegisterClientScriptBlock(SaaSContinueBtn, SaaSContinueBtn.GetType(), "Login", "window.parent.location.href=\"" + UrlResolver.ResolveServerUrl(context.Request, appRoot) + "Default.aspx" + otherQueryOptions + "\";", true);
            }
        }

        /// <summary>
        /// Redirects on the server to the self-service module, keeping the query options except
        /// role and message.
        /// </summary>
        private void RedirectToNewUI()
        {
            var context = ContextConverter.Convert(System.Web.HttpContext.Current);
            String SSurl = UrlResolver.ResolveUrl(context.Request, "~/Modules/SelfService/");
            if (!string.IsNullOrEmpty(Request.Url.Query))
            {
                var remainedOptions = RemoveQueryStringOptions(Request.Url.Query, new string[] { QUERYPARAM_ROLE, QUERYPARAM_MESSAGE });

                if (remainedOptions.Count > 0)
                {
                    var otherQueryOptions = String.Format("?{0}", remainedOptions.ToString());
                    SSurl += otherQueryOptions;
                }
            }

            Response.Redirect(SSurl);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        protected void lnkForget_Click(object sender, EventArgs e)
        {
            // Switches to password recovery and makes Enter submit the recovery request.
            _pageMode = PageMode.ForgetPassword;
            wrapperPanel.DefaultButton = SaaSSubmitBtn.ID;
        }

        public string Version()
        {
            // Appends the letter "p" to the build version string.
            string version = ManagementUtils.GetBuildVersion();
            return version += "p";
        }

        protected void SaaSSubmitBtn_Click(object sender, EventArgs e)
        {

            // Requests a one-time password by user name or e-mail for the current tenant. On
            // success a hidden field tells the client to show a thank-you message and reload;
            // other statuses become messages.
            OneTimePasswordRequestStatus genResult = SecurityController.OneTimePasswordRequest(userNameTxt.Text, emailTxt.Text, CurrentTenantID(), SessionContext);

            switch (genResult)
            {
                case OneTimePasswordRequestStatus.Ok:
                    hfShowMsgAndReload.Value = "SayThankYou";
                    break;
                case OneTimePasswordRequestStatus.PasswordAuthenticationNotSet:
                    SetError("User above doesn't have internal password to restore. Contact the system administrator to get help");
                    break;
                case OneTimePasswordRequestStatus.AmbigiousLoginIDOrEmail:
                    SetError("There is more than one user meet criteria above");
                    break;
                case OneTimePasswordRequestStatus.MaintenanceMode:
                    SetError("Tenant is in maintenance mode try later");
                    break;
                case OneTimePasswordRequestStatus.TenantDoesntExists:
                    SetError("Tenant doesn't exist");
                    break;
                case OneTimePasswordRequestStatus.UserDoesntExists:
                    SetError("User doesn't exist");
                    break;
                case OneTimePasswordRequestStatus.LostPasswordDisabled:
                    SetError("'Forgot password' feature is disabled by administrator. Please, contact the system administrator to get help.");
                    break;
                case OneTimePasswordRequestStatus.UserNotActive:
                    SetError("User is not active");
                    break;
                default:
                    SetError("Operation hasn't been processed because of unknown failure");
                    break;
            }
        }

        protected void SaaSChangeForgottenPassword_Click(object sender, EventArgs e)
        {
            // All three inputs are HTML-decoded the same way as at login, so the comparisons below
            // see the real characters.
            var prepareOldPwd = PreparePassword(tempPwdText.Text);
            var prepareNewPwd = PreparePassword(newPwdText.Text);
            string confirmPwd = PreparePassword(ConfrimPwdTxt.Text);

            // Rejects reuse of the temporary password; two empty values are not treated as reuse
            // here.
            if (prepareOldPwd == prepareNewPwd && !string.IsNullOrEmpty(prepareOldPwd))
            {
                SetError("You are not allowed to use temporary password as your permanent one");
                _pageMode = PageMode.ForgetPassword;
                wrapperPanel.DefaultButton = SaaSSubmitBtn.ID;
                return;
            }

            SecurityController.ChangePasswordAndClearTempOneResult ChangeAndClearResult = SecurityController.ChangePasswordAndClearTempOne(CurrentTenantID(), userNameTxt.Text, prepareOldPwd, prepareNewPwd, confirmPwd);
            bool needErrorPage = true;

            switch (ChangeAndClearResult)
            {
                case SecurityController.ChangePasswordAndClearTempOneResult.Success:
                    {
                        // On success, logs in immediately with the new password, and PerformLogin
                        // decides the next page mode.
                        PerformLogin(CurrentTenantID(), userNameTxt.Text, prepareNewPwd, ClientTimeOffset.Value, TimezoneName.Value);
                    }
                    break;
                case SecurityController.ChangePasswordAndClearTempOneResult.DoNotMatch:
                    needErrorPage = false;
                    SetError("Passwords do not match");
                    break;
                case SecurityController.ChangePasswordAndClearTempOneResult.EmptyPassword:
                    needErrorPage = false;
                    SetError("Password can not be empty");
                    break;
                case SecurityController.ChangePasswordAndClearTempOneResult.WrongTempPassword:
                    needErrorPage = false;
                    SetError("Temp password is wrong. Access denied");
                    break;
                case SecurityController.ChangePasswordAndClearTempOneResult.BadComplexity:
                    needErrorPage = false;
                    DataLayer.Security.Password.PasswordPolicy policy = null;

                    // The tenant's password policy is read from its database to explain the
                    // complexity failure; the using block closes the connection.
                    using (var conn = new DataLayer.Connection(CurrentTenantID()))
                    {
                        policy = DataLayer.Security.Password.PasswordPolicy.ReadFromDB(conn);
                    }

                    if (policy == null)
                    {
                        SetError(S._S("Password complexity is incorrect. Unable to read password policy details."));
                    }
                    else
                    {
                        SetError(policy.GetErrorMessage(prepareNewPwd));
                    }
                    break;
            }

            // Failures keep the user on the recovery step with Enter bound to its submit button.
            if (!needErrorPage)
            {
                _pageMode = PageMode.ForgetPassword;
                wrapperPanel.DefaultButton = SaaSSubmitBtn.ID;
            }
        }

        protected void SaaSChangeExpiredPassword_Click(object sender, EventArgs e)
        {
            var prepareOldPwd = PreparePassword(oldPwdText.Text);
            var prepareNewPwd = PreparePassword(newPwdText.Text);
            string confirmPwd = PreparePassword(ConfrimPwdTxt.Text);

            // Changes the expired password without a session. Success returns to the login step,
            // so the user signs in with the new password; every other result keeps the
            // expired-password form.
            ChangePasswordResult result = SecurityController.ChangePasswordWithoutAuthentification(userNameTxt.Text, prepareOldPwd, prepareNewPwd, confirmPwd, CurrentTenantID());
            bool needErrorPage = true;

            switch (result)
            {
                case ChangePasswordResult.PasswordsAreSame:
                    needErrorPage = false;
                    SetError("Password can not be the same");
                    break;

                case ChangePasswordResult.PasswordsDonotMatch:
                    needErrorPage = false;
                    SetError("Passwords do not match");
                    break;

                case ChangePasswordResult.InvalidOldPassword:
                    needErrorPage = false;
                    SetError("Old password is invalid");
                    break;
                case ChangePasswordResult.Success:
                    _pageMode = PageMode.Login;
                    break;
                default:
                    needErrorPage = false;
                    SetError("Unable to change password try later or use more complicated password");
                    break;
            }

            if (!needErrorPage)
            {
                _pageMode = PageMode.ChangeExpired;
                wrapperPanel.DefaultButton = SaaSChangeExpiredPassword.ID;
            }
        }

        protected void lnkBack_Click(object sender, EventArgs e)
        {
            // Leaves recovery or reset and shows the login step again.
            _pageMode = PageMode.Login;
        }

        /// <summary>
        /// Pulls the Message field out of a JSON fault embedded in a server error. Example: "Server
        /// was unable to process request. ---&gt; {\"Message\":\"Locked\"}" becomes "Locked". Any
        /// parse failure, or a missing or empty Message, returns the input unchanged.
        /// </summary>
        private string GetUserFriendlyMessage(string message)
        {
            var regEx = new System.Text.RegularExpressions.Regex("Server was unable to process request. ---> {.*?}");
            if (regEx.IsMatch(message))
            {
                try
                {
                    var indexStart = message.IndexOf("{", StringComparison.Ordinal);
                    // Takes the span from the first "{" to the last "}", inclusive.
                    var length = message.LastIndexOf("}", StringComparison.Ordinal) + 1 - indexStart;
                    var arguments = JsonReadWrite.JsonObject.JsonToDictionary(message.Substring(indexStart, length));

                    if (arguments.ContainsKey("Message") && arguments["Message"] != null && !String.IsNullOrEmpty(arguments["Message"].ToString()))
                    {
                        return arguments["Message"].ToString();
                    }
                }
                catch
                {
                }
            }
            return message;
        }

        private void SetError(string message)
        {
            // Null or empty messages are ignored, so an earlier error is not wiped; any other
            // message replaces the current one.
            if (String.IsNullOrEmpty(message))
                return;
            ErrorMessage = GetUserFriendlyMessage(message);
        }

        /// <summary>
        /// Returns the tenant's identity-initiated providers. The bool is what Page_Load uses to
        /// choose a default provider. With no tenant the list is empty.
        /// </summary>
        private List<KeyValuePair<string, bool>> GetExternalProviders()
        {
            var tenantId = CurrentTenantID();
            if (!String.IsNullOrEmpty(tenantId))
            {
                return (ServiceFactory.GetService<IConfigServiceAPI>().GetIdentityInitiatedProviderNames(tenantId).Select(kvp => new KeyValuePair<string, bool>(kvp.Key, kvp.Value)).ToList());
            }

            return new List<KeyValuePair<string, bool>>();
        }

        /// <summary>
        /// Creates a sign-in link whose command argument carries the provider name to
        /// ExternalSignInButton_Click.
        /// </summary>
        private void AddExternalProviderLink(string externalProviderName)
        {
            var externalSignInButton = new LinkButton();
            externalSignInButton.Text = S._S("Sign in with {0}", externalProviderName);
            externalSignInButton.CommandName = "ExternalAuthentication";
            externalSignInButton.CommandArgument = externalProviderName;
            externalSignInButton.Command += ExternalSignInButton_Click;
            externalSignInButton.CssClass = "x-frs-externalAuthLinks-item";
            externalSignInButton.Attributes.Add("data-provider-name", externalProviderName);
            ExternalProvidersPanel.Controls.Add(externalSignInButton);
        }

        private void ExternalSignInButton_Click(object sender, CommandEventArgs e)
        {
            // The user name is cleared so the provider redirect is not tied to a typed-in login.
            userNameTxt.Text = "";  
            var externalProviderName = (string)e.CommandArgument;
            var ssoLogin = new SsoLogin(null, externalProviderName);
            var forceAuth = true;
            RedirectToExternalLoginPage(ssoLogin, forceAuth);
        }

        /// <summary>
        /// Hands the user to an external provider with the tenant, time zone, application path and
        /// return URL. IdP-initiated logins fall back to the ApplicationId item when no tenant is
        /// selected.
        /// </summary>
        private void RedirectToExternalLoginPage(SsoLogin ssoLogin, bool isIdpInitatedLogin, string queryString = null)
        {
            var tenantId = CurrentTenantID();
            var context = ContextConverter.Convert(System.Web.HttpContext.Current);
            if (string.IsNullOrEmpty(tenantId) & isIdpInitatedLogin)
            {
                tenantId = (string)Context.Items[ContextConst.ApplicationId];
            }

            int offset;
            // A missing or non-numeric offset leaves offset at 0.
            int.TryParse(ClientTimeOffset.Value, out offset);

            var appPath = (string)Context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(context.Request, "~/");
            string remainQueryString = string.Empty;

            if (!string.IsNullOrEmpty(queryString))
            {
                // The provider and message options are dropped so the return trip does not trigger
                // the same provider or message again.
                var remainedOptions = RemoveQueryStringOptions(queryString, new string[] { QUERYPARAM_PROVIDERNAME, QUERYPARAM_MESSAGE });

                if (remainedOptions.Count > 0)
                {
                    remainQueryString = String.Format("?{0}", remainedOptions.ToString());
                }
            }

            // The return URL is Login.aspx plus the remaining query options, then adjusted by
            // SamlUtils before being handed over.
            var loginUrl = UrlResolver.ResolveServerUrl(context.Request, "~/Login.aspx") + remainQueryString;
            loginUrl = SamlUtils.AddNoDefaultProviderOptionToLoginUrl(loginUrl);

            DataLayer.Security.Sso.SsoLoginController.RedirectToProviderPage(
                tenantId, offset, TimezoneName.Value, appPath, userNameTxt.Text, loginUrl, ssoLogin, isIdpInitatedLogin, false, SaaSLoginBtn, SessionContext
            );
        }

        private string PreparePassword(string incomingPassword)
        {
            // Undoes HTML encoding of the typed text; for example "a&amp;b" becomes "a&b".
            return WebUtility.HtmlDecode(incomingPassword);
        }

        /// <summary>
        /// Parses a query string, where ParseQueryString ignores a leading "?", and removes the
        /// named keys; a null options list removes nothing. Example: "?role=A&amp;x=1" with role
        /// removed gives a collection whose ToString is "x=1".
        /// </summary>
        static NameValueCollection RemoveQueryStringOptions(string queryString, IEnumerable<string> options)
        {
            var nvCol = System.Web.HttpUtility.ParseQueryString(queryString);
            if (options != null)
            {
                foreach (var option in options)
                {
                    nvCol.Remove(option);
                }
            }
            return nvCol;
        }
    }
}
