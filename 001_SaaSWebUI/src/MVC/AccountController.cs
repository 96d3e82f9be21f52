/*
 * Serves the account pages of the web UI with ASP.NET MVC: form login, an SSO login mask and
 * redirect, biometric login answered as JSON, role selection, EULA acceptance, password recovery
 * and reset, and logout. Each action resolves the tenant through the injected account service and
 * authenticates through SessionController or the SSO controller. Successful logins then go through
 * RedirectToUrl, which builds the landing URL, checks its host against a cached host list and
 * decides whether a supplied return URL may replace it. Per-request state travels in
 * HttpContext.Items, notably the cookie list under the _SEND_COOKIES_ key, which the constructor
 * already reads while filling the ViewBag. Role assignment is held back whenever
 * IsEulaAcceptanceRequired says so; the EULA view then posts to AcceptEula, which records
 * acceptance before redirecting.
 */
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Html;
using HEAT.Cache;
using HEAT.ServiceHelpers.Security;
using HEAT.ServiceHelpers.WebService;
using HEAT.WebUI;
using Logging.Counters;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.ConfigSections;
using SaaS.WebUI.Context;
using SaaS.WebUI.Filters;
using SaaS.WebUI.MVC.ViewModels;
using SaaS.WebUI.RestAPI.Odata.DataSource;
using SaaS.WebUI.Services;
using ServiceManager.AppServer.Contract;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Helpers;
using HttpCookie = System.Web.HttpCookie;
using System.Web.Mvc;
using HEAT.ServiceHelpers;
using DataLayer.Security;
using System.Security.Principal;
using System.Collections.Concurrent;
using Uno.Authentication.Middleware;
using Uno.Authentication.Middleware.Helpers;
using Microsoft.Owin;
using ServiceManager.EDM.Helper;
using ServiceManager.EDM.Interfaces;
using System.Threading;

namespace SaaS.WebUI.MVC
{
    [AccountServiceInitializationActionFilter]
    [AccountServiceNoCache]
    public partial class AccountController : Controller
    {
        /// <summary>
        /// Query keys that belong to the login page itself. GetRedirectUrlPreservingQuery drops
        /// them, together with returnUrl, when it copies the current query onto the post-login URL.
        /// The set uses the default ordinal comparer, so a key such as "Role" is not matched by
        /// "role" and would be carried over.
        /// </summary>
        private static readonly HashSet<string> LoginQueryKeys = new HashSet<string>
        {
            QUERYPARAM_ROLE,
            QUERYPARAM_MESSAGE,
            QUERYPARAM_PROVIDERNAME,
            "frame",
            "bg",
            "refererURL",
            "NoDefaultProvider"
        };

        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Static logger shared by every controller instance and request.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Injected per controller; almost every action goes through it for tenant resolution,
        /// session context, role assignment, logout and cookie-backed settings.
        /// </summary>
        private IAccountService accountService;
        /// <summary>
        /// Source of the tenant host entries that GetAllAvailableHost turns into the redirect host
        /// allow-list.
        /// </summary>
        private ICenternalConfig CentralConfigHelper;
        /// <summary>
        /// SecurityController section of the root web.config; its AllowRedirection entries are the
        /// only relative return URLs that AllowRedirection accepts.
        /// </summary>
        private SecurityControllerSection _securitySection;
        /// <summary>
        /// Cache through which GetHostFromCache keeps the allowed host list between requests.
        /// </summary>
        private IHeatCacheExtension cacheExtension;

        // Querystring parameter names
        private const string
            QUERYPARAM_ROLE             = "role",
            QUERYPARAM_MESSAGE          = "message",
            QUERYPARAM_PROVIDERNAME     = "providerName",
            QUERYPARAM_PROVIDER         = "provider",
            QUERYPARAM_TIMEZONEOFFSET   = "timezoneOffset",
            QUERYPARAM_TIMEZONENAME     = "timezone",
            QUERYPARAM_RETURNURL        = "returnUrl";

        /// <summary>
        /// Used both as a user-settings key read from the request cookies and as the query
        /// parameter name that RedirectToUrl appends, so both uses depend on this one value.
        /// </summary>
        private const string DEVICE_TYPE = "deviceType";

        /// <summary>
        /// Name of the global constant whose value, when equal to the session role, makes
        /// RedirectToUrl send the user to the host with ResponsiveUIHostSuffix appended.
        /// </summary>
        private const string RA_REDIRECTION = "ISM.RARedirection";

        /// <summary>
        /// HttpContext.Items key under which a List of System.Web HttpCookie is kept for the
        /// request; most actions read it, and Logout creates it when it is absent.
        /// </summary>
        private const string SEND_COOKIES = "_SEND_COOKIES_";

        /// <summary>
        /// EULA view shared by every path that must stop for licence acceptance before a role is
        /// assigned.
        /// </summary>
        private const string EULA_VIEW = "~/MVC/Views/Account/EULA.cshtml";

        /// <summary>
        /// Set once EnsureAccountService has initialized the login context, so repeated calls on
        /// the same controller instance skip that work.
        /// </summary>
        private bool IsAccountServiceInitialized { get; set; }

        /// <summary>
        /// Needs System.Web.HttpContext.Current at construction time, because PrepareViewBag reads
        /// the request cookies and the Items cookie list here.
        /// </summary>
        public AccountController(IAccountService accountService)
        {
            IsAccountServiceInitialized = false;
            this.accountService = accountService;
            this.CentralConfigHelper = new CentralConfigHelper();
            this.cacheExtension = new CacheHelper();

            // The web.config at the application root is opened on every construction; the
            // SecurityController section must exist, since AllowRedirection reads its collection
            // without a null check.
            System.Configuration.Configuration config = WebConfigurationManager.OpenWebConfiguration("~");
            _securitySection = (SecurityControllerSection)config.GetSection("SecurityController");
            
            // Fills the ViewBag before any action runs; Login GET later replaces the background
            // with its own validated value.
            PrepareViewBag();
        }

        //
        // GET: /Account/Login
        [PreserveQueryString]
        public ActionResult Login(string returnUrl, string providerName, string noDefaultProvider, string message, string role, string frame, string refererURL, string bg, string signIn, string tenantId)
        {
            // The returnUrl arrives URL-encoded; decoding it once here means every later
            // comparison and redirect works on the plain form.
            returnUrl = HttpUtility.UrlDecode(returnUrl);

            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);

            var cookies = ContextConverter.Convert((List<HttpCookie>)System.Web.HttpContext.Current.Items[SEND_COOKIES]);

            // Only a non-empty value without a semicolon is kept as the background, e.g. "red"
            // passes while "red;x:y" becomes null, so at most one CSS declaration reaches the
            // ViewBag and the frame state.
            var background = this.IsSingleCssProperty(bg) ? bg : null;

            this.ViewBag.Background = background;

            // The Items cookie list can be absent; frame login state is recorded only when a
            // converted list exists.
            if (cookies != null)
	        {
                accountService.SetupFrameLoginState(cookies, frame, refererURL, background);
	        }

            // A message passed on the query string, for example by Logout, is localized through
            // S._S and shown as a form-level error.
            if (!string.IsNullOrEmpty(message))
            {
                this.ModelState.AddModelError(string.Empty, S._S(message));
            }

            try
            {
                // Only a non-frame request whose session is already authorized takes this path; it
                // skips the login form and goes straight to role assignment, the EULA view or role
                // selection.
                if (string.IsNullOrEmpty(frame) && accountService.IsAuthorized(HttpContext.Items))
                {
                    CurrentRequest CurrentSsmRequest = new CurrentRequest(httpContextCore.Request);
                    // When the EnableMSPUserValidation global constant is "True" in any case,
                    // AuthorizeMSPTenant runs first; any exception it throws is handled by the
                    // catch below.
                    GlobalConstant mspUserValidation = GlobalConstants.getGlobalConstantByName("EnableMSPUserValidation", CurrentSsmRequest.SessionContext);
                    if (mspUserValidation != null && mspUserValidation.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        AuthorizeMSPTenant();
                    }

                    string defaultTenant = accountService.GetContextTenantId(this.HttpContext.Items, httpContextCore);
                    string[] hideroles = ServiceFactory.GetService<IConfigServiceAPI>().GetListOfHiddenRoles(defaultTenant);
                    ISessionContext sessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
                    if (hideroles.Length > 0)
                    {
                        // Hidden roles are cached per application ID under a user-cache key with a
                        // "_Hiderole_" part and MaxValue expiration; deleting first makes the
                        // insert replace an earlier list. When the tenant hides no roles nothing
                        // is written, so an earlier entry stays.
                        string hideRoleKey = new HeatCacheKey(HeatCacheItemType.Cache_User, sessionContext.ApplicationID().ToString(), new string[1] { "_Hiderole_" }).ToString();
                        HeatCacheController.Cache.Delete(hideRoleKey);
                        HeatCacheController.Cache.Insert<string[]>(hideRoleKey, hideroles, new HeatCacheExpirationSetting
                        {
                            Expiration = TimeSpan.MaxValue
                        });
                    }

                    // A role passed on the query string is applied directly when the service
                    // allows it, but the EULA view comes first if acceptance is required.
                    if (!string.IsNullOrEmpty(role) && accountService.CanRoleBeAssigned(this.HttpContext.Items, role))
                    {
                        if (IsEulaAcceptanceRequired(defaultTenant, CurrentSsmRequest.SessionContext))
                        {
                            ViewBag.ButtonName = S._S("Submit");
                            return View(EULA_VIEW, FormEulaViewModel(role, returnUrl, true));
                        }

                        accountService.AssignRoleToCurrentSession(this.HttpContext.Items, role, httpContextCore, true);
                        // Counts one successful login for the tenant in the current language; the
                        // same call follows every role assignment in this controller.
                        RollupTenantCounter.AddCount(defaultTenant, TenantCounterObject.LoginWasSuccessful, GetCurrentLanguage(), 1);
                        return RedirectToUrl(returnUrl);
                    }
                    else
                    {
                        // Without a returnUrl and with no role applied yet, the current query
                        // string becomes the return URL so its parameters survive the trip through
                        // SelectRole.
                        if (string.IsNullOrEmpty(returnUrl) && !accountService.IsRoleApplied(this.HttpContext.Items))
                        {
                            returnUrl = Request.Url.Query;
                        }

                        if (IsEulaAcceptanceRequired(defaultTenant, CurrentSsmRequest.SessionContext))
                        {
                            ViewBag.ButtonName = S._S("Submit");
                            return View(EULA_VIEW, FormEulaViewModel(role, returnUrl, true));
                        }
                        else
                        {
                            return RedirectToAction("SelectRole", new { returnUrl });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the tenant access-denied message is shown and followed by a logout; any
                // other exception is dropped and the login page is built as for an anonymous user.
                if (ex.Message.Contains("Access Denied to this Tenant"))
                {
                    this.ModelState.AddModelError(string.Empty, ex.Message);
                    using (Session session = new Session(httpContextCore))
                    {
                        session.Logout();
                    }
                }
            }

            bool isUrlSharedByTenants = false;
            // The full tenant list is loaded here for both the first-tenant fallback and the
            // tenant drop-down.
            List<NameDisplayPair> allTenants = accountService.GetAllTenants();

            // Tenant choice order: an explicit tenantId wins; on a URL shared by tenants the
            // cookie default is used, else the first listed tenant; otherwise the tenant must
            // resolve from the request or the Error page is shown.
            if (tenantId == null)
            {
                isUrlSharedByTenants = accountService.IsUrlSharedByTenants(this.HttpContext.Items, httpContextCore);
                if (isUrlSharedByTenants)
                {
                    tenantId = accountService.GetDefaultTenantId(httpContextCore.Request.Cookies, httpContextCore);
                    if (string.IsNullOrEmpty(tenantId) && allTenants.Count > 0)
                        tenantId = allTenants[0].Name;
                }
                else
                {
                    tenantId = accountService.ResolveTenantId(this.HttpContext.Items, httpContextCore);
                    if (string.IsNullOrEmpty(tenantId))
                    {
                        return RedirectToAction("Error");
                    }
                }
            }

            var isTenantIdResolvedByUrl = accountService.IsTenantIdResolvedByUrl(this.HttpContext.Items, httpContextCore);

            // An anonymous user whose tenant comes from the URL is sent to the SSO login mask:
            // with the requested provider if the tenant has it, else with the tenant default
            // provider unless noDefaultProvider is non-empty. With neither, the normal form below
            // is shown.
            if (!accountService.IsAuthorized(this.HttpContext.Items) && isTenantIdResolvedByUrl)
            {
                var loginMaskModel = new LoginMaskViewModel
                {
                    ReturnUrl = string.IsNullOrEmpty(returnUrl) ? Request.Url.Query : returnUrl,
                    SsoReturnUrl = string.IsNullOrEmpty(returnUrl) ? Request.Url.Query : returnUrl
                };

                if (!string.IsNullOrEmpty(providerName) && accountService.TenantHasProvider(tenantId, providerName))
                {
                    loginMaskModel.Provider = providerName;
                    return View("~/MVC/Views/Account/LoginMask.cshtml", loginMaskModel);
                }
                else
                {
                    var defaultProviderName = string.IsNullOrEmpty(noDefaultProvider) ? accountService.GetDefaultProviderName(tenantId) : null;
                    if (!string.IsNullOrEmpty(defaultProviderName))
                    {
                        loginMaskModel.Provider = defaultProviderName;
                        return View("~/MVC/Views/Account/LoginMask.cshtml", loginMaskModel);
                    }
                }
            }

            // ReturnUrl and SsoReturnUrl fall back to the current query string, so the options of
            // this request go back with the posted form.
            var model = new LoginViewModel
            {
                UserName = accountService.GetDefaultLoginId(httpContextCore.Request.Cookies, this.HttpContext.Items),
                PrefferedRole = role,
                ReturnUrl = string.IsNullOrEmpty(returnUrl) ? Request.Url.Query : returnUrl,
                IsUrlSharedByTenants = isUrlSharedByTenants,
                IsTenantEditable = !isTenantIdResolvedByUrl,
                Tenant = tenantId,
                IsForgotPasswordAllowed = accountService.IsForgotPasswordAllowed(this.HttpContext.Items, httpContextCore),
                Tenants = TransformTenantsListForViewModel(allTenants, tenantId),
                ExternalProviders = new List<string>(),
                IsFrame = !string.IsNullOrEmpty(frame),
                OpenIDSignIn = signIn,
                SsoReturnUrl = string.IsNullOrEmpty(returnUrl) ? Request.Url.Query : returnUrl
            };

            // External providers are listed unless the URL is shared and the tenant box is
            // editable; the lookup uses the client host and the tenant, and a failure is logged
            // and shown as an error while the form still renders.
            if (!(model.IsUrlSharedByTenants && model.IsTenantEditable))
            {
                try
                {
                    var configServiceApi = ServiceFactory.GetService<IConfigServiceAPI>();
                    model.ExternalProviders = configServiceApi.GetIdentityInitiatedProviderNamesForMSP(UrlResolver.GetClientRequestUrl(httpContextCore.Request).DnsSafeHost, model.Tenant).Select(kvp => kvp.Key);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        SubSystemID.User_Interface,
                        LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                        ex,
                        null,
                        null
                    );
                    this.ModelState.AddModelError(string.Empty, S._S("Unable to get the list of External Authentication Providers."));
                }
            }
            return View(model);
        }

        /// <summary>
        /// Null, empty and any value containing ';' are rejected.
        /// </summary>
        private bool IsSingleCssProperty(string css)
        {
            return !string.IsNullOrEmpty(css) && !css.Contains(";");
        }

        /// <summary>
        /// The culture cookie wins over the session language; any exception yields an empty string,
        /// so the login counter call that uses it still proceeds.
        /// </summary>
        private string GetCurrentLanguage()
        {
            try
            {
                CurrentRequest CurrentSsmRequest = new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current).Request);
                HttpCookie cultureCookie = this.HttpContext.Request.Cookies[ContextConst.CultureCookie];
                return cultureCookie == null ? CurrentSsmRequest.SessionLanguageId : cultureCookie.Value;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects userOrgUnit and, recursively, every unit whose value names it as parent into
        /// orgUnitsTree, which is also returned; unitOfWorks maps unit key to parent key. Example:
        /// {B:A, C:B, D:A} with userOrgUnit A adds nothing for A (not a key), recurses into B,
        /// which adds B:A and then C:B, and into D, which adds D:A. Dictionary.Add throws on a
        /// repeated key, so orgUnitsTree must not already hold any of these units.
        /// </summary>
        public static Dictionary<string, string> GetOrgUnitsBelow(Dictionary<string, string> unitOfWorks, string userOrgUnit, Dictionary<string, string> orgUnitsTree)
        {
            if(unitOfWorks.ContainsKey(userOrgUnit))
            {
                orgUnitsTree.Add(unitOfWorks.Where(x => x.Key.Equals(userOrgUnit)).FirstOrDefault().Key, unitOfWorks.Where(x => x.Key.Equals(userOrgUnit)).FirstOrDefault().Value);
            }

            foreach (var unit in unitOfWorks)
            {                
                if (unit.Value == userOrgUnit)
                {
                    GetOrgUnitsBelow(unitOfWorks, unit.Key, orgUnitsTree);
                }
            }
            return orgUnitsTree;
        }
        //
        // POST: /Account/Login

        [HttpPost]
        [ValidateAntiForgeryToken]
        [PreserveQueryString]
        [ValidateInput(false)]
        public ActionResult Login(LoginViewModel model)
        {
            // The tenant may arrive URL-encoded from the form; it is decoded before authentication
            // and the redisplay lists use it.
            model.Tenant = HttpUtility.UrlDecode(model.Tenant);
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);

            HEAT.WebUI.Security.Session.AuthStatus authStatus = null;

            try
            {
                bool changePasswordRequired;
                // Authenticates with the HTML-decoded password, the client time offset and
                // timezone; the application path comes from Items when set, else from resolving
                // "~/" for the request. changePasswordRequired is filled by the call.
                authStatus = SessionController.AuthorizeForUI(model.UserName, PreparePassword(model.Password), model.Tenant, model.ClientTimeOffset, model.ClientTimezoneName, System.Web.HttpContext.Current, ContextConverter.Convert((List<HttpCookie>)HttpContext.Items[SEND_COOKIES]), (string)HttpContext.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(httpContextCore.Request, "~/"), out changePasswordRequired);

                // An authenticated user who must change the password is sent to ResetPassword
                // before any role work.
                if (authStatus.Authenticated && changePasswordRequired)
                {
                    return RedirectToAction("ResetPassword", new { returnUrl = model.ReturnUrl });
                }

                // The same MSP validation as in the GET action runs after authentication, so a
                // rejected tenant ends in the generic catch below.
                CurrentRequest CurrentSsmRequest = new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current)?.Request);
                GlobalConstant mspUserValidation = GlobalConstants.getGlobalConstantByName("EnableMSPUserValidation", CurrentSsmRequest.SessionContext);
                if (mspUserValidation != null && mspUserValidation.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    AuthorizeMSPTenant();
                }

                // Role assignment needs an authorized user who is not forced to change the
                // password.
                if (authStatus.Authorized && !changePasswordRequired) //Skip role selection if only one role is available
                {
                    string prefferedRole = model.PrefferedRole;
                    // With no preferred role and none assigned, the role saved in the
                    // user-settings cookie is reused, but only when the cookie user name matches
                    // the authenticated user name ignoring case.
                    if (string.IsNullOrWhiteSpace(prefferedRole) && !authStatus.RoleAssigned && string.Compare(authStatus.UserName, Account.AccountService.GetUserSettings(httpContextCore.Request.Cookies, ContextConst.UserName), StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        prefferedRole = Account.AccountService.GetUserSettings(httpContextCore.Request.Cookies, ContextConst.RoleName);
                    }

                    string defaultTenant = accountService.GetContextTenantId(this.HttpContext.Items, httpContextCore);
                    string[] hideroles = ServiceFactory.GetService<IConfigServiceAPI>().GetListOfHiddenRoles(defaultTenant);
                    if (hideroles.Length > 0)
                    {
                        ISessionContext SessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
                        string hideRoleKey = new HeatCacheKey(HeatCacheItemType.Cache_User, SessionContext.ApplicationID().ToString(), new string[1] { "_Hiderole_" }).ToString();

                        // Both branches leave the current hidden-role list in the cache; the
                        // Contains check only decides whether the old entry is deleted first.
                        if (HeatCacheController.Cache.Contains(hideRoleKey)) // Delete if the cache has value.
                        {
                            HeatCacheController.Cache.Delete(hideRoleKey);
                            HeatCacheController.Cache.Insert<string[]>(hideRoleKey, hideroles, new HeatCacheExpirationSetting
                            {
                                Expiration = TimeSpan.MaxValue
                            });
                        }
                        else // else Insert in the cache the hideroles
                        {
                            HeatCacheController.Cache.Insert<string[]>(hideRoleKey, hideroles, new HeatCacheExpirationSetting
                            {
                                Expiration = TimeSpan.MaxValue
                            });
                        }
                    }
                    // A biometric login request leaves for the BioMetricInterface page before any
                    // role is assigned.
                    if (model.EnableBiometric)
                    {
                        return RedirectToAction("BioMetricInterface", new { returnUrl = model.ReturnUrl });
                    }

                    // A preferred role is tried first; when the EULA check intervenes, the EULA
                    // view is given authStatus.ActiveRole rather than the preferred role.
                    if (!string.IsNullOrEmpty(prefferedRole) && accountService.CanRoleBeAssigned(this.HttpContext.Items, prefferedRole))
                    {
                        if (IsEulaAcceptanceRequired(model.Tenant, CurrentSsmRequest.SessionContext))
                        {
                            ViewBag.ButtonName = S._S("Submit");
                            return View(EULA_VIEW, FormEulaViewModel(authStatus.ActiveRole, model.ReturnUrl, false));
                        }

                        accountService.AssignRoleToCurrentSession(this.HttpContext.Items, prefferedRole, httpContextCore, false);
                        RollupTenantCounter.AddCount(defaultTenant, TenantCounterObject.LoginWasSuccessful, GetCurrentLanguage(), 1);
                        return RedirectToUrl(model.ReturnUrl);
                    }

                    // A role already chosen during authentication is applied the same way as a
                    // preferred role.
                    if (authStatus.RoleAssigned)
                    {
                        if (IsEulaAcceptanceRequired(model.Tenant, CurrentSsmRequest.SessionContext))
                        {
                            ViewBag.ButtonName = S._S("Submit");
                            return View(EULA_VIEW, FormEulaViewModel(authStatus.ActiveRole, model.ReturnUrl, false));
                        }

                        accountService.AssignRoleToCurrentSession(this.HttpContext.Items, authStatus.ActiveRole, httpContextCore, false);
                        RollupTenantCounter.AddCount(defaultTenant, TenantCounterObject.LoginWasSuccessful, GetCurrentLanguage(), 1);
                        return RedirectToUrl(model.ReturnUrl);
                    }
                    else if (model.OpenIDSignIn == null)
                    {
                        return RedirectToAction("SelectRole", new { returnUrl = model.ReturnUrl });
                    }
                    return RedirectToUrl(model.ReturnUrl);
                }
            }
            catch (ValidateSessionException tmpEx)
            {
                // On AlreadyLoggedIn the first post only sets IsTerminateAllSessions and shows the
                // message. Posting again with the flag set ends each listed session of the user,
                // removes each ended one from the cache, clears the flag and retries Login once;
                // because the flag is cleared first, a second AlreadyLoggedIn only shows the
                // message again.
                if (tmpEx.ExceptionReason == AuthenticationStatus.AlreadyLoggedIn)
                {
                    if (model.IsTerminateAllSessions)
                    {
                        model.IsTerminateAllSessions = false;
                        var centernalConfig = ServiceFactory.GetService<IConfigServiceAPI>();
                        foreach (string sessionId in centernalConfig.GetUserSessions(model.Tenant, model.UserName))
                            if (centernalConfig.TerminateSession(model.Tenant, sessionId))
                                CleanupSessionFromCache(model.Tenant, sessionId);

                        return this.Login(model);
                    }

                    model.IsTerminateAllSessions = true;
                    this.ModelState.AddModelError(string.Empty, tmpEx.Message);
                }
                else
                {
                    this.ModelState.AddModelError(string.Empty, tmpEx.Message);
                }
            }
            catch (HEAT.Legacy.Authentication.Sso.SsoAuthRequiredException tmpEx)
            {
                this.ModelState.AddModelError(string.Empty, tmpEx.Message);
            }
            catch (PasswordExpiredException)
            {
                // Both the typed exception and a message containing "Password is expired" lead to
                // ForgotPassword with a localized reason, the tenant, the OpenID sign-in value and
                // the return URL.
                return RedirectToAction("ForgotPassword", new 
                { 
                    model.Tenant, 
                    reason = S._S("Your password has expired. Please go through the Password Recovery dialog."),
                    signIn = model.OpenIDSignIn, 
                    model.ReturnUrl
                });
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Password is expired"))
                {
                    return RedirectToAction("ForgotPassword", new
                    {
                        model.Tenant,
                        reason = S._S("Your password has expired. Please go through the Password Recovery dialog."),
                        signIn = model.OpenIDSignIn,
                        model.ReturnUrl
                    });
                }
                else if (!this.Request.IsLocal)
                {
                    _logger.LogError(
                        SubSystemID.User_Interface,
                        LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                        ex,
                        null,
                        null
                    );

                    if (Global.SecureCookies && !System.Web.HttpContext.Current.ApplicationInstance.Request.IsSecureConnection)
                    {
                        this.ModelState.AddModelError(string.Empty, S._S("You cannot login to the system with unsecure connection. Please use 'https' to access secure url."));
                    }
                    else
                    {
                        this.ModelState.AddModelError(string.Empty, S._S("You cannot login to the system now. Please contact your administrator. Additional information is available in the logs"));
                    }
                }
                else
                {
                    this.ModelState.AddModelError(string.Empty, ex.Message);
                }
                // If authentication had already succeeded, the session is logged out so a failed
                // login does not leave the user signed in.
                if (authStatus != null && authStatus.Authenticated)
                {
                    using (Session session = new Session(httpContextCore))
                    {
                        session.Logout();
                    }
                }
            }

            // Every path that reaches here redisplays the form, so the tenant list, editability,
            // shared-URL flag and external providers are rebuilt as in the GET action.
            model.Tenants = GetTenantsListForViewModel(model.Tenant);

            model.IsTenantEditable = !accountService.IsTenantIdResolvedByUrl(this.HttpContext.Items, httpContextCore);

            var isUrlSharedByTenants = accountService.IsUrlSharedByTenants(this.HttpContext.Items, httpContextCore);
            model.IsUrlSharedByTenants = isUrlSharedByTenants;
            if (!(model.IsUrlSharedByTenants && model.IsTenantEditable))
            {
                try
                {
                    var configServiceApi = ServiceFactory.GetService<IConfigServiceAPI>();
                    model.ExternalProviders = configServiceApi.GetIdentityInitiatedProviderNamesForMSP(UrlResolver.GetClientRequestUrl(httpContextCore.Request).DnsSafeHost, model.Tenant).Select(kvp => kvp.Key);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        SubSystemID.User_Interface,
                        LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                        ex,
                        null,
                        null
                    );
                    this.ModelState.AddModelError(string.Empty, S._S("Unable to get the list of External Authentication Providers."));
                }
            }
            return View(model);
        }

        //
        // GET: /Account/BioMetricInterface
        [PreserveQueryString]
        public ActionResult BioMetricInterface(string returnUrl)
        {
            // Renders the biometric page with only the decoded return URL; no roles are loaded
            // here.
            returnUrl = HttpUtility.UrlDecode(returnUrl);

            var model = new SelectRoleViewModel
            {
                ReturnUrl = returnUrl,
                AvailableRoles = null,
                SelectedRole = null
            };

            return View(model);
        }

        [PreserveQueryString]
        public JsonResult AuthenticateBioMetric(BioMetricLoginViewModel model)
        {
            // Mirrors the form login but answers with a JSON dictionary whose "Action" entry names
            // the next step: ResetPassword, DefaultPage, SelectRole, BioMetricTokenExpired,
            // ForgotPassword or LoginPage.
            model.ReturnUrl = HttpUtility.UrlDecode(model.ReturnUrl);
            model.Tenant = HttpUtility.UrlDecode(model.Tenant);

            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);

            HEAT.WebUI.Security.Session.AuthStatus authStatus = null;

            Dictionary<string, object> resultTable = new Dictionary<string, object>();
            try
            {
                // The login ID is looked up from the device ID and tenant rather than taken from
                // the posted model.
                model.UserName = Management.ManagementInstance.GetLoginId(model.DeviceID, model.Tenant);
                bool changePasswordRequired;
                authStatus = SessionController.AuthorizeWithBioMetric(model.DeviceID, model.UserName, model.BioMetricToken, model.Tenant, model.ClientTimeOffset, model.ClientTimezoneName, System.Web.HttpContext.Current, ContextConverter.Convert((List<HttpCookie>)HttpContext.Items[SEND_COOKIES]), (string)HttpContext.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(httpContextCore.Request, "~/") ,out changePasswordRequired);
                if (authStatus.Authenticated && changePasswordRequired)
                {
                    resultTable.Add("Action", "ResetPassword");
                    return Json(resultTable, JsonRequestBehavior.AllowGet);
                }

                if (authStatus.Authorized && !changePasswordRequired) //Skip role selection if only one role is available
                {
                    string prefferedRole = model.PrefferedRole;
                    // The same cookie fallback for the preferred role as in the form login applies
                    // here.
                    if (string.IsNullOrWhiteSpace(prefferedRole) && !authStatus.RoleAssigned && string.Compare(authStatus.UserName, Account.AccountService.GetUserSettings(httpContextCore.Request.Cookies, ContextConst.UserName), StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        prefferedRole = Account.AccountService.GetUserSettings(httpContextCore.Request.Cookies, ContextConst.RoleName);
                    }

                    string defaultTenant = accountService.GetContextTenantId(this.HttpContext.Items, httpContextCore);
                    string[] hideroles = ServiceFactory.GetService<IConfigServiceAPI>().GetListOfHiddenRoles(defaultTenant);
                    if (hideroles.Length > 0)
                    {
                        ISessionContext SessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
                        string hideRoleKey = new HeatCacheKey(HeatCacheItemType.Cache_User, SessionContext.ApplicationID().ToString(), new string[1] { "_Hiderole_" }).ToString();

                        if (HeatCacheController.Cache.Contains(hideRoleKey)) // Delete if the cache has value.
                        {
                            HeatCacheController.Cache.Delete(hideRoleKey);
                            HeatCacheController.Cache.Insert<string[]>(hideRoleKey, hideroles, new HeatCacheExpirationSetting
                            {
                                Expiration = TimeSpan.MaxValue
                            });
                        }
                        else // else Insert in the cache the hideroles
                        {
                            HeatCacheController.Cache.Insert<string[]>(hideRoleKey, hideroles, new HeatCacheExpirationSetting
                            {
                                Expiration = TimeSpan.MaxValue
                            });
                        }
                    }

                    // Unlike the form login, no EULA check is made before a role is assigned here.
                    if (!string.IsNullOrEmpty(prefferedRole) && accountService.CanRoleBeAssigned(this.HttpContext.Items, prefferedRole))
                    {
                        accountService.AssignRoleToCurrentSession(this.HttpContext.Items, prefferedRole, httpContextCore, false);
                        RollupTenantCounter.AddCount(defaultTenant, TenantCounterObject.LoginWasSuccessful, GetCurrentLanguage(), 1);
                        resultTable.Add("Action", "DefaultPage");
                        return Json(resultTable, JsonRequestBehavior.AllowGet);
                    }

                    if (authStatus.RoleAssigned)
                    {
                        accountService.AssignRoleToCurrentSession(this.HttpContext.Items, authStatus.ActiveRole, httpContextCore, false);
                        RollupTenantCounter.AddCount(defaultTenant, TenantCounterObject.LoginWasSuccessful, GetCurrentLanguage(), 1);
                        resultTable.Add("Action", "DefaultPage");
                        return Json(resultTable, JsonRequestBehavior.AllowGet);
                    }

                    // An authorized user with neither a preferred nor an assigned role gets the
                    // SelectRole action.
                    resultTable.Add("Action", "SelectRole");
                    return Json(resultTable, JsonRequestBehavior.AllowGet);
                }
            }
            catch (ValidateSessionException tmpEx)
            {
                if (tmpEx.ExceptionReason == AuthenticationStatus.AlreadyLoggedIn)
                {
                    // When termination was requested, the user's sessions are ended and the JSON
                    // holds only IsTerminateAllSessions false, with no Action entry.
                    if (model.IsTerminateAllSessions)
                    {
                        resultTable.Add("IsTerminateAllSessions", false);
                        var configServiceApi = ServiceFactory.GetService<IConfigServiceAPI>();
                        foreach (string sessionId in configServiceApi.GetUserSessions(model.Tenant, model.UserName))
                            if (configServiceApi.TerminateSession(model.Tenant, sessionId))
                                CleanupSessionFromCache(model.Tenant, sessionId);

                        return Json(resultTable, JsonRequestBehavior.AllowGet);
                    }

                    // Otherwise IsTerminateAllSessions true is returned together with the
                    // LoginPage action added at the end.
                    resultTable.Add("IsTerminateAllSessions", true);
                    this.ModelState.AddModelError(string.Empty, tmpEx.Message);
                }
                else
                {
                    this.ModelState.AddModelError(string.Empty, tmpEx.Message);
                }
            }
            catch (BioMetricTokenExpiredException)
            {
                resultTable.Add("Action", "BioMetricTokenExpired");
                return Json(resultTable, JsonRequestBehavior.AllowGet);
            }
            catch (PasswordExpiredException)
            {
                resultTable.Add("Action", "ForgotPassword");
                return Json(resultTable, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Message checks back up the typed catches, since the same conditions can arrive
                // wrapped in a general exception.
                if (ex.Message.Contains("BioMetricToken is expired"))
                {
                    resultTable.Add("Action", "BioMetricTokenExpired");
                    return Json(resultTable, JsonRequestBehavior.AllowGet);
                }
                if (ex.Message.Contains("Password is expired"))
                {
                    resultTable.Add("Action", "ForgotPassword");
                    return Json(resultTable, JsonRequestBehavior.AllowGet);
                }
                else if (!this.Request.IsLocal)
                {
                    _logger.LogError(
                        SubSystemID.User_Interface,
                        LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                        ex,
                        null,
                        null
                    );

                    if (Global.SecureCookies && !System.Web.HttpContext.Current.ApplicationInstance.Request.IsSecureConnection)
                    {
                        this.ModelState.AddModelError(string.Empty, S._S("You cannot login to the system with unsecure connection. Please use 'https' to access secure url."));
                    }
                    else
                    {
                        this.ModelState.AddModelError(string.Empty, S._S("You cannot login to the system now. Please contact your administrator. Additional information is available in the logs"));
                    }
                }
                else
                {
                    this.ModelState.AddModelError(string.Empty, ex.Message);
                }
                if (authStatus != null && authStatus.Authenticated)
                {
                    using (Session session = new Session(httpContextCore))
                    {
                        session.Logout();
                    }
                }
            }
            // Every failure that does not return earlier ends here with IsTenantEditable and the
            // LoginPage action; model-state errors added above are not part of the JSON.
            resultTable.Add("IsTenantEditable", !accountService.IsTenantIdResolvedByUrl(this.HttpContext.Items, httpContextCore));
            resultTable.Add("Action", "LoginPage");
            return Json(resultTable, JsonRequestBehavior.AllowGet);
        }
        //
        // GET: /Account/SelectRole

        [PreserveQueryString]
        public ActionResult SelectRole(string returnUrl)
        {
            returnUrl = HttpUtility.UrlDecode(returnUrl);
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            var sessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
            CurrentRequest CurrentSsmRequest = new CurrentRequest(httpContextCore.Request);

            // A non-empty returnUrl survives only if it parses as absolute or matches an
            // AllowRedirection entry; otherwise it is cleared and RedirectToUrl falls back to the
            // application URL.
            if (!string.IsNullOrEmpty(returnUrl))
            {
                Uri url;
                string tmpUrl = string.Empty;
                if (!Uri.TryCreate(returnUrl, UriKind.Absolute, out url)
                    && !AllowRedirection(returnUrl, out tmpUrl))
                {
                    returnUrl = string.Empty;
                }
            }

            // Without a logged-in session the user goes back to Login with the return URL.
            if (sessionContext == null || string.IsNullOrEmpty(sessionContext.LoginID()))
            {
                return RedirectToAction("Login", new { returnUrl });
            }
            
            // A session that already has a role skips selection.
            if (accountService.IsRoleApplied(this.HttpContext.Items))
            {
                return RedirectToUrl(returnUrl);
            }

            var availableRoles = accountService.GetUserRoles(this.HttpContext.Items).ToList();

            // With no roles the session is logged out, but the view is still rendered with the
            // error and no selected role.
            if (availableRoles.Count == 0)
            {
                var cookies = ContextConverter.Convert((List<HttpCookie>)System.Web.HttpContext.Current.Items[SEND_COOKIES]);

                this.ModelState.AddModelError(string.Empty, S._S("Role not defined. Access denied."));
                accountService.Logout(sessionContext, cookies, (string)HttpContext.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(httpContextCore.Request, "~/"), false);
            }

            // When the "Config Homepage for ESM" constant is "True", roles flagged SSExtendedRole
            // are left out of the list.
            GlobalConstant configHomepage = GlobalConstants.getGlobalConstantByName("Config Homepage for ESM", CurrentSsmRequest.SessionContext);

            if (configHomepage != null && configHomepage.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                availableRoles = availableRoles.Where(p => p.SSExtendedRole == false).ToList();
            }

            // The first remaining role is preselected; an empty list leaves SelectedRole null.
            var model = new SelectRoleViewModel
            {
                ReturnUrl = returnUrl,
                AvailableRoles = availableRoles,
                SelectedRole = availableRoles.Count > 0 ? availableRoles[0].Name : null
            };

            return View(model);
        }

        //
        // POST: /Account/SelectRole
        [HttpPost]
        [ValidateAntiForgeryToken]
        [PreserveQueryString]
        public ActionResult SelectRole(SelectRoleViewModel model)
        {
            // The tenant is decoded for the model only; the role assignment below uses the tenant
            // from the request context.
            model.Tenant = HttpUtility.UrlDecode(model.Tenant);
            var sessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
            if (sessionContext == null || string.IsNullOrEmpty(sessionContext.LoginID()))
            {
                return RedirectToAction("Login");
            }

            // AvailableRoles is reloaded from the session so a redisplayed view still has the
            // list.
            model.AvailableRoles = accountService.GetUserRoles(this.HttpContext.Items).ToList();

            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            CurrentRequest CurrentSsmRequest = new CurrentRequest(httpContextCore.Request);

            GlobalConstant configHomepage = GlobalConstants.getGlobalConstantByName("Config Homepage for ESM", CurrentSsmRequest.SessionContext);

            if (configHomepage != null && configHomepage.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                model.AvailableRoles = model.AvailableRoles.Where(p => p.SSExtendedRole == false).ToList();
            }

            try
            {
                // The selected role is checked against the full GetUserRoles list, not the
                // filtered AvailableRoles; an unknown name redisplays the view with an error.
                if (accountService.GetUserRoles(this.HttpContext.Items).All(r => r.Name != model.SelectedRole))
                {
                    this.ModelState.AddModelError(string.Empty, S._S("Current user cannot login as a {0}", model.SelectedRole));
                    return View(model);
                }

                string defaultTenant = accountService.GetContextTenantId(this.HttpContext.Items, httpContextCore);
                // The EULA view is shown before the chosen role is assigned when acceptance is
                // required.
                if (IsEulaAcceptanceRequired(defaultTenant, CurrentSsmRequest.SessionContext))
                {
                    ViewBag.ButtonName = S._S("Submit");
                    return View(EULA_VIEW, FormEulaViewModel(model.SelectedRole, model.ReturnUrl, false));
                }

                accountService.AssignRoleToCurrentSession(this.HttpContext.Items, model.SelectedRole, httpContextCore, true);
                RollupTenantCounter.AddCount(defaultTenant, TenantCounterObject.LoginWasSuccessful, GetCurrentLanguage(), 1);
                return RedirectToUrl(model.ReturnUrl);
            }
            catch (Exception ex)
            {
                // Any failure while checking or assigning is shown as a localized message on the
                // same view.
                this.ModelState.AddModelError(string.Empty, S._S(ex.Message));
                return View(model);
            }

        }

        //
        // GET: /Account/ForgotPassword
        public ActionResult ForgotPassword(string reason, string tenant, string signIn, string returnUrl)
        {
            returnUrl = HttpUtility.UrlDecode(returnUrl);
            tenant = HttpUtility.UrlDecode(tenant);
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);

            var cookies = ContextConverter.Convert((List<HttpCookie>)System.Web.HttpContext.Current.Items[SEND_COOKIES]);

            // Tenant resolution follows Login GET, except that an unresolved tenant is passed on
            // as it is instead of leading to the Error page.
            bool isUrlSharedByTenants = accountService.IsUrlSharedByTenants(this.HttpContext.Items, httpContextCore);
            List<NameDisplayPair> allTenants = accountService.GetAllTenants();

            if (string.IsNullOrWhiteSpace(tenant))
            {
                if (isUrlSharedByTenants)
                {
                    tenant = accountService.GetDefaultTenantId(httpContextCore.Request.Cookies, httpContextCore);
                    if (string.IsNullOrEmpty(tenant) && allTenants.Count > 0)
                        tenant = allTenants[0].Name;
                }
                else
                {
                    tenant = accountService.ResolveTenantId(this.HttpContext.Items, httpContextCore);
                }                
            }

            // Background and frame flag are read from the stored cookies; OpenIDTenant is set only
            // for an OpenID sign-in.
            var model = new ForgotPasswordViewModel
            {
                IsUrlSharedByTenants = isUrlSharedByTenants,
                Tenant = tenant,
                Tenants = TransformTenantsListForViewModel(allTenants, tenant),
                IsTenantEditable = !accountService.IsTenantIdResolvedByUrl(this.HttpContext.Items, httpContextCore),
                Background = accountService.GetStoredBackground(httpContextCore.Request.Cookies, cookies),
                Frame = accountService.IsFrameLogin(httpContextCore.Request.Cookies, cookies) ? "true" : null,
                Reason = reason,
                ReturnUrl = returnUrl,
                OpenIDSignIn = signIn,
                OpenIDTenant = (signIn != null) ? tenant : null
            };

            return View(model);
        }

        //
        // POST: /Account/ForgotPassword

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ForgotPassword(ForgotPasswordViewModel model)
        {
            try
            {
                model.ReturnUrl = HttpUtility.UrlDecode(model.ReturnUrl);
                model.Tenant = HttpUtility.UrlDecode(model.Tenant);
                var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                ISessionContext SessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
                // A one-time password is requested only when the minimum password age condition
                // passes; otherwise its localized error is shown.
                var requestCheckForMinimumPasswordAgeCondition = SecurityController.CheckForMinimumPasswordAgeCondition(model.UserName, model.EMail, model.Tenant, SessionContext);
                if (requestCheckForMinimumPasswordAgeCondition)
                {
                    var requestStatus = SecurityController.OneTimePasswordRequest(model.UserName, model.EMail, model.Tenant, SessionContext);

                    var message = SecurityController.OneTimePasswordRequestMessage(requestStatus, true);

                    // A successful request puts its message in model.Message; any other status
                    // becomes a form error.
                    if (requestStatus == OneTimePasswordRequestStatus.Success)
                    {
                        model.Message = message;
                    }
                    else
                    {
                        this.ModelState.AddModelError(string.Empty, message);
                    }
                }
                else
                {
                    this.ModelState.AddModelError(string.Empty, SecurityController.MinimumPasswordAgeErrorMessage(true));
                }
            }
            catch (Exception ex)
            {
                this.ModelState.AddModelError(string.Empty, S._S(ex.Message));
            }
            // Tenant list and editability are refreshed only for a shared URL; otherwise the
            // posted values are shown back as they came.
            var isUrlSharedByTenants = accountService.IsUrlSharedByTenants(this.HttpContext.Items, ContextConverter.Convert(System.Web.HttpContext.Current));
            model.IsUrlSharedByTenants = isUrlSharedByTenants;
            if (model.IsUrlSharedByTenants)
            {
                List<NameDisplayPair> allTenants = accountService.GetAllTenants();
                model.Tenants = TransformTenantsListForViewModel(allTenants, model.Tenant);
                var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                model.IsTenantEditable = !accountService.IsTenantIdResolvedByUrl(this.HttpContext.Items, httpContextCore);
            }

            return View(model);
        }

        public ActionResult ResetPassword(string accessToken, string returnUrl)
        {
            returnUrl = HttpUtility.UrlDecode(returnUrl);
            // Without a token, or with one that is not valid for the request's tenant, the user is
            // sent to Login; otherwise the login ID tied to the token fills the form.
            if (string.IsNullOrEmpty(accessToken))
            {
                return RedirectToAction("Login", new { returnUrl });
            }

            string tenantId = accountService.ResolveTenantId(this.HttpContext.Items, ContextConverter.Convert(System.Web.HttpContext.Current));
            if (!SecurityController.isAccessTokenValid(accessToken, tenantId, null))
            {
                return RedirectToAction("Login", new { returnUrl });
            }

            var resetPasswordModel = new ResetPasswordViewModel()
            {
                UserId = DataLayer.Security.Password.PasswordPolicy.GetAccessTokenLoginId(accessToken, null, SecurityController.TenantConnectionParams(tenantId)),
                ReturnUrl = returnUrl,
                AccessToken = accessToken
            };

            return View(resetPasswordModel);
        }

        //
        // POST: /Account/ResetPassword

        [HttpPost]
        [ValidateAntiForgeryToken]
        [PreserveQueryString]
        public ActionResult ResetPassword(ResetPasswordViewModel model)
        {
            try
            {
                model.ReturnUrl = HttpUtility.UrlDecode(model.ReturnUrl);
                model.Tenant = HttpUtility.UrlDecode(model.Tenant);
                var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                // The tenant is resolved from the request for each call; model.Tenant is decoded
                // but not used for the change.
                var changePasswordResult = SecurityController.ChangePasswordAndCheckUserIsValid(accountService.ResolveTenantId(this.HttpContext.Items, httpContextCore),
                    model.UserId, model.AccessToken, PreparePassword(model.NewPassword), PreparePassword(model.ConfirmNewPassword));

                // On success the user is logged in with the new password and sent to SelectRole.
                if (changePasswordResult == SecurityController.ChangePasswordAndClearTempOneResult.Success)
                {
                    bool changePasswordRequired;
                    try
                    {
                        SessionController.AuthorizeForUI(model.UserId, PreparePassword(model.NewPassword), accountService.ResolveTenantId(this.HttpContext.Items, httpContextCore), model.ClientTimeOffset, model.ClientTimezoneName, System.Web.HttpContext.Current, ContextConverter.Convert((List<HttpCookie>)HttpContext.Items[SEND_COOKIES]), (string)HttpContext.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(httpContextCore.Request, "~/") ,out changePasswordRequired);
                    }
                    catch (Exception ex)
                    {
                        // The password change has already succeeded at this point; only the
                        // follow-up login failed, and its message says so.
                        this.ModelState.AddModelError(string.Empty, S._S("Change password action is success.Error in login +  {0}", ex.Message));
                        // Error views get a fresh model holding only ReturnUrl, so the typed
                        // passwords and the token are not sent back to the form.
                        return View(new ResetPasswordViewModel
                        {
                            ReturnUrl = model.ReturnUrl
                        });
                    }

                    return RedirectToAction("SelectRole", new { returnUrl = model.ReturnUrl });
                }
                else
                {
                    var messageErrorTMP = SecurityController.ChangePasswordAndClearTempOneMessage(changePasswordResult, accountService.ResolveTenantId(this.HttpContext.Items, httpContextCore), PreparePassword(model.NewPassword), true);

                    this.ModelState.AddModelError(string.Empty, messageErrorTMP);

                    return View(new ResetPasswordViewModel
                    {
                        ReturnUrl = model.ReturnUrl
                    });
                }
            }
            catch(Exception)
            {
                this.ModelState.AddModelError(string.Empty, S._S("Error in ChangePassword action."));
                return View(new ResetPasswordViewModel
                {
                    ReturnUrl = model.ReturnUrl
                });
            }
        }

        [PreserveQueryString]
        public ActionResult SsoLogin(string provider, string returnUrl, int? timezoneOffset, string timezone)
        {
            // The return URL is encoded here and decoded again at the start of
            // RedirectToExternalLoginPage; a null value stays null through both, which selects the
            // branch that rebuilds the Login URL from the query string.
            returnUrl = HttpUtility.UrlEncode(returnUrl);
            string tenantId = null;

            // The tenant is left null for the SSO login object; RedirectToExternalLoginPage
            // resolves the tenant on its own.
            var ssoLogin = new HEAT.Legacy.Authentication.Sso.SsoLogin(tenantId, provider);
            return RedirectToExternalLoginPage(ssoLogin, timezoneOffset ?? 0, timezone, true,returnUrl,System.Web.HttpContext.Current.Request.Url.Query);
        }

        public ActionResult FrameRedirect()
        {
            // Rebuilds the target from the query: the "url" parameter, matched ignoring case,
            // gives the base and each later parameter is appended with "?" first and "&" after.
            // Example: ?url=/app/x&a=1&b=2 gives /app/x?a=1&b=2. Parameters before "url" are
            // dropped because nothing has been appended yet, and values are used as
            // Request.QueryString returns them, without re-encoding.
            var url = new StringBuilder();
            NameValueCollection queryParameters = Request.QueryString;
            foreach (string key in queryParameters.Keys)
            {
                if (key != null)
                {
                    if (string.Compare("url", key, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        url.Append(queryParameters[key]);
                    }
                    else
                    {
                        if (url.Length > 0)
                        {
                            // The separator is chosen by whether the built string already parses
                            // to a named query key; "/app/x" alone parses to a value with no key,
                            // so "?" is used.
                            if (HttpUtility.ParseQueryString(url.ToString()).HasKeys())
                            {
                                url.Append("&");
                            }
                            else
                            {
                                url.Append("?");
                            }
                            url.AppendFormat("{0}={1}", key, queryParameters[key]);
                        }
                    }
                }
            }
            var absoluteUrl = url.ToString();
            // An empty target is logged but not stopped here; IsFrameRedirectUrlValid then rejects
            // it and the Error action shows the localized message.
            if (string.IsNullOrWhiteSpace(absoluteUrl))
            {
                var loggingContext = LoggingContext.FromHttpContext(ContextConverter.Convert(System.Web.HttpContext.Current), string.Empty, string.Empty);
                _logger.LogError(ErrorCode.CatchAllUnhandledException.ToString(), SubSystemID.User_Interface, loggingContext, new Exception(S._S("FrameRedirect url was not provided.")), null, null);
            }

            if (!IsFrameRedirectUrlValid(absoluteUrl))
            {
                return RedirectToAction("Error", new { errorMessage = S._S("Redirection URL is not valid. Please specify a valid URL to redirect to.") });
            }

            var model = new FrameRedirectViewModel
            {
                Url = absoluteUrl
            };
            return View(model);
        }

        /// <summary>
        /// Accepts a URL whose form resolved by UrlResolver starts with this application's root
        /// (scheme, authority and application path, ignoring case), or one containing
        /// modules/selfservice/ whose absolute form has the same host as the client request;
        /// anything else, and empty input, is refused.
        /// </summary>
        private bool IsFrameRedirectUrlValid(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            var clientRequest = ContextConverter.Convert(System.Web.HttpContext.Current).Request;
            var absoluteUrl = UrlResolver.ResolveServerUrl(clientRequest, url);
            string selfServiceUrl = string.Format("{0}://{1}{2}", Request.Url.Scheme, Request.Url.Authority, Url.Content("~"));


            if (absoluteUrl.StartsWith(selfServiceUrl, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // support AdvSearch
            else if (url.Contains("modules/selfservice/")
                && Uri.TryCreate(absoluteUrl, UriKind.Absolute, out Uri advSearchUri)
                && string.Compare(advSearchUri.Host, UrlResolver.GetClientRequestUrl(clientRequest).Host, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            return false;
        }

        public ActionResult Error(string errorMessage)
        {
            string defaultErrorMessageHost = S._S("Please use your subdomain when accessing the application, for example https://yourname.saas.bridera.com.");
            // A blank errorMessage is replaced by a localized default asking the user to use the
            // tenant subdomain.
            ViewBag.ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) ? defaultErrorMessageHost : errorMessage;
            return View(new LoginTmpViewModel());
        }

        //
        // GET: /Account/LogOff
        public ActionResult Logout(string message, string noDefaultProvider, bool keepRole = true)
        {
            // The Items cookie list is created when missing so the logout and settings calls below
            // can add cookies to it.
            var cookies = (List<HttpCookie>)this.HttpContext.Items[SEND_COOKIES];
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            if (cookies == null)
            {
                cookies = new List<HttpCookie>();
                this.HttpContext.Items[SEND_COOKIES] = cookies;
            }
            var sendCookies = ContextConverter.Convert(cookies);

            // Unless a user-settings cookie is already queued, the deviceType setting from the
            // request is written into the outgoing settings so it is kept after logout.
            if (cookies.All(cookie => cookie.Name != ContextConst.UserSettingsCookie))
            {
                var deviceType = Account.AccountService.GetUserSettings(httpContextCore.Request.Cookies, DEVICE_TYPE);
                Account.AccountService.UpdateUserSettings(DEVICE_TYPE, deviceType, sendCookies);
            }
            accountService.Logout(System.Web.HttpContext.Current.Items, sendCookies, (string)HttpContext.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(httpContextCore.Request, "~/"),keepRole);

            // With identity server browser authentication enabled, the cached auth data for the
            // current OWIN identity is cleared and the OWIN sign-out is issued as well.
            if (OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(httpContextCore))
            {
                IOwinContext owinContext = HttpContext.GetOwinContext();
                HeatOwinAuthBuilder.AuthConfig.ClearAuthCache(owinContext.Request.User?.Identity);
                owinContext.Authentication.SignOut();
            }

            // Tenant resolution follows Login GET: shared URL uses the cookie default or the first
            // tenant, otherwise the tenant must resolve or the Error page is shown.
            string defaultTenant = null;
            List<NameDisplayPair> allTenants = accountService.GetAllTenants();

            if (accountService.IsUrlSharedByTenants(this.HttpContext.Items, httpContextCore))
            {
                defaultTenant = accountService.GetDefaultTenantId(httpContextCore.Request.Cookies, httpContextCore);
                if (string.IsNullOrEmpty(defaultTenant) && allTenants.Count > 0)
                    defaultTenant = allTenants[0].Name;
            }
            else
            {
                defaultTenant = accountService.ResolveTenantId(this.HttpContext.Items, httpContextCore);
                if (string.IsNullOrEmpty(defaultTenant))
                {
                    return RedirectToAction("Error");
                }
            }

            var providerName = accountService.GetDefaultProviderName(defaultTenant);
            var isTenantIdResolvedByUrl = accountService.IsTenantIdResolvedByUrl(this.HttpContext.Items, httpContextCore);
            // A tenant resolved from the URL with a default SSO provider gets the logout view,
            // whose login link follows the provider record's ShowLoginLinkOnLogoutPage; everyone
            // else is sent to Login with the message and noDefaultProvider.
            if (!string.IsNullOrEmpty(providerName) && isTenantIdResolvedByUrl)
            {
                var serviceProvider = new Handlers.Sso.ConfigServiceProviderSource(defaultTenant);
                var providerRecord = HEAT.Legacy.Authentication.Sso.ProviderRecord.GetProviderRecord(providerName, serviceProvider);

                LoginViewModel model = new LoginViewModel();
                model.ShowLoginLinkOnLogoutPage = providerRecord.ShowLoginLinkOnLogoutPage;
                if (!string.IsNullOrEmpty(message))
                {
                    this.ModelState.AddModelError(string.Empty, S._S(message));
                }

                return View(model);
            }
            else
            {
                return RedirectToAction("Login", new { message, noDefaultProvider = noDefaultProvider });
            }
        }

        //
        // GET: /Account/CloseAuthWindow
        // 
        [HttpGet]
        public ActionResult CloseAuthWindow()
        {
            return View();
        }

        #region Helpers
        //
        // Exceptions handler
        protected override void OnException(ExceptionContext filterContext)
        {
            // Handles exceptions not caught inside an action, including the invalid-host exception
            // from RedirectToUrl when it is not caught on the way.
            var loggingContext = LoggingContext.FromHttpContext(ContextConverter.Convert(System.Web.HttpContext.Current), string.Empty, string.Empty);

            // The exception message is HTML-sanitized before it is logged.
            var message = DataLayer.Html.HtmlHelper.SanitizeHtmlIfAny(filterContext.Exception.Message);

            _logger.LogError(
                ErrorCode.CatchAllUnhandledException.ToString(),
                SubSystemID.User_Interface,
                loggingContext,
                message,
                null
            );

            // The user sees one of two fixed texts, chosen by whether secure cookies are required
            // on a plain HTTP connection; the exception text itself is never shown.
            if (Global.SecureCookies && !System.Web.HttpContext.Current.ApplicationInstance.Request.IsSecureConnection)
            {
                ViewBag.ErrorMessage = "You cannot login to the system with unsecure connection. Please use 'https' to access secure url.";
            }
            else
            {
                ViewBag.ErrorMessage = "You cannot login to the system now. Please contact your administrator. Additional information is available in the logs.";
            }

            // Marking the exception handled makes MVC render the Error view below instead of
            // passing the exception on.
            filterContext.ExceptionHandled = true;

            filterContext.Result = View("Error", new LoginTmpViewModel());
        }

        /// <summary>
        /// Undoes HTML encoding of a posted password, e.g. "a&amp;amp;b" becomes "a&amp;b", before
        /// it reaches authentication; every password passed on in this controller goes through it.
        /// </summary>
        private string PreparePassword(string incomingPassword)
        {
            return WebUtility.HtmlDecode(incomingPassword);
        }

        private void PrepareViewBag()
        {
            // Runs from the constructor, so the background comes from the stored cookie before any
            // action; Login GET replaces it with its validated bg value, which may be null.
            var cookies = ContextConverter.Convert((List<HttpCookie>)System.Web.HttpContext.Current.Items[SEND_COOKIES]);
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);

            this.ViewBag.Background = accountService.GetStoredBackground(httpContextCore.Request.Cookies, cookies);

            //Walkme integration Code
            this.ViewBag.walkMeIntegration = ConfigurationManager.AppSettings["WalkMeIntegrationURL"];
        }

        private IEnumerable<SelectListItem> GetTenantsListForViewModel(string selectedTenant)
        {
            return TransformTenantsListForViewModel(accountService.GetAllTenants(), selectedTenant);
        }

        /// <summary>
        /// Maps each tenant to a select item by name and display name and marks the one whose name
        /// equals selectedTenant, compared ordinally with case. The Select is deferred, so the
        /// tenant list is enumerated when the view renders.
        /// </summary>
        private IEnumerable<SelectListItem> TransformTenantsListForViewModel(IEnumerable<NameDisplayPair> originalTenantList, string selectedTenant)
        {
            return originalTenantList.Select(t => new SelectListItem
            {
                Selected = (t.Name == selectedTenant),
                Text = t.DisplayName,
                Value = t.Name
            });
        }
        /// <summary>
        /// Builds the URL the identity provider should return to and redirects to the provider URL
        /// from SsoLoginController.
        /// </summary>
        private ActionResult RedirectToExternalLoginPage(HEAT.Legacy.Authentication.Sso.SsoLogin ssoLogin, int timezoneOffset, string timezone, bool isIdpInitatedLogin, string returnUrl=null, string queryString=null)
        {
            returnUrl = HttpUtility.UrlDecode(returnUrl);
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);

            // The tenant comes from the request, falling back to the ApplicationId Items entry for
            // IdP-initiated logins.
            string tenantId = accountService.ResolveTenantId(this.HttpContext.Items, httpContextCore);
            if (string.IsNullOrEmpty(tenantId) && isIdpInitatedLogin)
            {
                tenantId = (string)this.HttpContext.Items[ContextConst.ApplicationId];
            }

            // A missing timezone becomes "Etc/UTC".
            var tempTimezone = string.IsNullOrEmpty(timezone) ? "Etc/UTC" : timezone;
            var tempApplicationPath = accountService.ResolveApplicationPath(this.HttpContext.Items, httpContextCore);

            string returnUrlWithOptions;

            // Without a return URL the Login action URL is rebuilt with the client scheme, keeping
            // query options other than provider, providerName, message, timezoneOffset, timezone
            // and returnUrl. Example: ?provider=p&role=r&timezone=t gives
            // .../Account/Login?role=r.
            if (returnUrl == null)
            {
                string additionalQueryString = string.Empty;
                if (!string.IsNullOrEmpty(queryString))
                {
                    var queryStringOptions = RemoveQueryStringOptions(queryString,
                        new[]
                        {
                            QUERYPARAM_PROVIDER,
                            QUERYPARAM_PROVIDERNAME,
                            QUERYPARAM_MESSAGE,
                            QUERYPARAM_TIMEZONEOFFSET,
                            QUERYPARAM_TIMEZONENAME,
                            QUERYPARAM_RETURNURL
                        });
                    if (queryStringOptions.Count > 0)
                        additionalQueryString = string.Format("?{0}", queryStringOptions.ToString());
                }
                returnUrlWithOptions = Url.Action("Login", "Account", new { }, UrlResolver.GetClientRequestUrl(httpContextCore.Request).Scheme) + additionalQueryString;
                // If nothing was kept and the referrer has a query, that query is appended; in
                // every other case SamlUtils adds the no-default-provider option to the Login URL.
                if (string.IsNullOrEmpty(additionalQueryString) && (Request.UrlReferrer != null && !string.IsNullOrEmpty(Request.UrlReferrer.Query)))
                {
                    returnUrlWithOptions = returnUrlWithOptions + Request.UrlReferrer.Query;
                }
                else
                {
                    returnUrlWithOptions = DataLayer.Security.Sso.SamlUtils.AddNoDefaultProviderOptionToLoginUrl(returnUrlWithOptions); 
                }
            }
            else if (returnUrl.Equals("modules/selfservice/"))
            {
                 returnUrlWithOptions = Url.Action("Login", 
                                                  "Account", 
                                                  new { }, 
                                                  UrlResolver.GetClientRequestUrl(ContextConverter.Convert(Request)).Scheme);
                 returnUrlWithOptions += returnUrl;
            }
            else 
            {
                // An additionalUrl query value, if present, is added later as the URL fragment.
                var url = HttpUtility.ParseQueryString(queryString).Get("additionalUrl");
                

                // A return URL without "http" and without additionalUrl is joined to the Login
                // action URL after stripping a non-root application path, and
                // ReplaceLastOccurrence collapses the last "//" left by the join; otherwise the
                // return URL is used as it is.
                if (!returnUrl.Contains("http") && (url == null))
                    {
                        returnUrlWithOptions = Url.Action("Login", "Account", new { }, UrlResolver.GetClientRequestUrl(httpContextCore.Request).Scheme);
			            returnUrl = Request.ApplicationPath != "/" ? returnUrl.Replace(Request.ApplicationPath, "") : returnUrl;
                        returnUrlWithOptions += returnUrl;
                        returnUrlWithOptions = ReplaceLastOccurrence(returnUrlWithOptions, "//", "/");
                }
                else
                {
                    returnUrlWithOptions = returnUrl;
                }
                if (url != null)
                {
                    returnUrlWithOptions = returnUrlWithOptions + "#" + url;
                }
            }

            var currentSessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
			
            // The provider URL is computed from the tenant, timezone, application path, the return
            // URL built above and the current session context.
            var ssoUrlToRedirect = DataLayer.Security.Sso.SsoLoginController.GetProviderUrlToRedirect(tenantId, timezoneOffset, tempTimezone, tempApplicationPath, string.Empty, returnUrlWithOptions, ssoLogin, isIdpInitatedLogin, false, currentSessionContext);
			var cookies = ContextConverter.Convert((List<HttpCookie>)System.Web.HttpContext.Current.Items[SEND_COOKIES]);

            var antiForgeryTokenCookie = DataLayer.CookieController.GetCookie(httpContextCore.Request.Cookies,  AntiForgeryConfig.CookieName);

            if (antiForgeryTokenCookie != null)
            {
                // clear _xsrfToken from a previous session
                DataLayer.CookieController.ClearCookie(antiForgeryTokenCookie.Name, antiForgeryTokenCookie.Path, cookies);
            }
            return Redirect(ssoUrlToRedirect);
        }

        /// <summary>
        /// Replaces only the last occurrence of Find, and only at index 8 or beyond.
        /// </summary>
        public static string ReplaceLastOccurrence(string Source, string Find, string Replace)
        {
            int Place = Source.LastIndexOf(Find);
            if (Place < 8) {
                return Source;
            }
            return Source.Remove(Place, Find.Length).Insert(Place, Replace);
        }

        /// <summary>
        /// Parses the query, where a leading "?" is ignored, and removes each listed key; null
        /// options return the parsed collection unchanged.
        /// </summary>
        private static NameValueCollection RemoveQueryStringOptions(string queryString, IEnumerable<string> options)
        {
            var queryStringCollection = HttpUtility.ParseQueryString(queryString);
            if (options != null)
            {
                foreach (var option in options)
                {
                    queryStringCollection.Remove(option);
                }
            }
            return queryStringCollection;
        }

        /// <summary>
        /// Add the query string of the current uri to the baseUrl that has been passed to this function.
        /// <para>Notes:
        ///         the querystring of the base uri will override the querystring from the current uri
        ///      Conflicting parameters of the current uri are discarded
        /// </para>
        /// </summary>
        /// <param name="baseUrl">Base url that will be used as the foundation for the required redirect url</param>
        /// <returns>baseUrl with query string added</returns>
        private string GetRedirectUrlPreservingQuery(string baseUrl)
        {
            var currentUri = UrlResolver.GetClientRequestUrl(ContextConverter.Convert(System.Web.HttpContext.Current).Request);
            var currentUriBase = currentUri.Scheme + Uri.SchemeDelimiter + currentUri.Host;
            var redirectUri = new Uri(baseUrl.StartsWith(currentUriBase) ? baseUrl : currentUriBase + baseUrl);

            var redirectParams = redirectUri.ParseQueryString();
            var currentParams = currentUri.ParseQueryString();

            var redirectUriParts = new UriBuilder(String.Format("{0}{1}{2}{3}", redirectUri.Scheme, Uri.SchemeDelimiter, redirectUri.Authority, redirectUri.AbsolutePath))
            {
                Port = currentUri.Port
            };

            var queryBuilder = string.Empty;

            foreach (var redirectParamKey in redirectParams.AllKeys)
            {
                // Values are re-encoded with UrlEncode, since ParseQueryString returned them
                // decoded.
                string queryItem = string.Format("{0}={1}", redirectParamKey, HttpUtility.UrlEncode(redirectParams[redirectParamKey]));
                queryBuilder = String.IsNullOrEmpty(queryBuilder) ? queryItem : queryBuilder + "&" + queryItem;
            }

            foreach (var currentParamKey in currentParams.AllKeys)
            {
                if (!LoginQueryKeys.Contains(currentParamKey) &&
                    !redirectParams.AllKeys.Contains(currentParamKey) &&
                    currentParamKey != QUERYPARAM_RETURNURL)
                {
                    string queryItem = string.Format("{0}={1}", currentParamKey, HttpUtility.UrlEncode(currentParams[currentParamKey]));
                    queryBuilder = String.IsNullOrEmpty(queryBuilder) ? queryItem : queryBuilder + "&" + queryItem;
                }
            }

            // When no parameters remain, the URL keeps no query at all.
            if (!String.IsNullOrEmpty(queryBuilder))
            {
                redirectUriParts.Query = queryBuilder;
            }

            return redirectUriParts.Uri.AbsoluteUri;
        }

        private string IsRARedirection()
        {
            // Returns the RA redirection constant's value for the current session, or an empty
            // string when it is absent or the lookup fails, with the failure logged.
            try
            { 
                CurrentRequest CurrentSsmRequest = new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current).Request);
                GlobalConstant recID = GlobalConstants.getGlobalConstantByName(RA_REDIRECTION, CurrentSsmRequest.SessionContext);
                return recID == null ? string.Empty : recID.Value;
            }
            catch(Exception ex)
            {
                var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                _logger.LogError(
                        SubSystemID.ISM,
                        LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                        ex,
                        "Resposnive Analyst URL Query from Global Constants failed",
                        System.Web.HttpContext.Current.Request.UserHostAddress
                    );
                return string.Empty;
            }
        }

        /// <summary>
        /// Computes the post-login destination: the application URL with the current query merged
        /// in, stopped by an exception when its host is not allowed, optionally switched to the
        /// responsive host, then refined or replaced by returnUrl, and finally redirected directly,
        /// through the self-service mapping or via FrameRedirect.
        /// </summary>
        private ActionResult RedirectToUrl(string returnUrl)
        {
            var sessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);

            var url = accountService.GetApplicationUrl(this.HttpContext.Items);

            string urlWithQuery = GetRedirectUrlPreservingQuery(this.Url.Content(url));

            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);

            var cookies = ContextConverter.Convert((List<HttpCookie>)System.Web.HttpContext.Current.Items[SEND_COOKIES]);

            var requestUri = UrlResolver.GetClientRequestUrl(httpContextCore.Request);

            var urlbuilder = new UriBuilder(urlWithQuery);

            //Check allowed host list from cache, If cache not exist load from database and insert into cache

            var cachedHostList = GetHostFromCache();

            // The target host must be in the cached host list, compared in lower case; an empty or
            // unavailable list fails the check too. A failure throws a localized invalid-host
            // error unless the request itself came to localhost, which then continues unchecked.
            if (!(urlbuilder != null && urlbuilder.Host != null && cachedHostList != null && cachedHostList.Any() && cachedHostList.Contains(urlbuilder.Host.ToLower())))
            {
                if (!WebServiceHelper.IsLocalHost(requestUri.Host))
                {
                    Exception ex = new Exception(S._E("Invalid Host specified.").LocalizedMessage);
                    _logger.LogError(
                        "InValid-Host",
                        SubSystemID.User_Interface,
                        LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                        new Exception(),
                        "Invalid Hostname was specified.",
                        null
                    );
                    throw ex;
                }
            }

            string RARedirection = IsRARedirection();
            string ResponsiveUIHostSuffix = ConfigurationManager.AppSettings["ResponsiveUIHostSuffix"];
            ISessionContext loginSessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
            // The role comes from the Items SessionRole entry when set, else from the session
            // context.
            string Session_Role = this.HttpContext.Items[ContextConst.SessionRole] != null ? (string)this.HttpContext.Items[ContextConst.SessionRole] : loginSessionContext.CurrentRole();

            if (!string.IsNullOrEmpty(ResponsiveUIHostSuffix) && string.Compare(RARedirection, Session_Role, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string[] validateUrl = urlWithQuery.Split('.');
                if (!(validateUrl.Length == 2 && ((validateUrl[1].ToLower() == "aspx"))))
                {
                    Uri uri = new Uri(urlWithQuery);
                    string host = uri.Host;
                    IPAddress ipaddr;
                    if (!IPAddress.TryParse(host, out ipaddr))
                    {
                        string[] hosts = host.Split('.');
                        hosts[0] = hosts[0] + ResponsiveUIHostSuffix;
                        urlWithQuery = new UriBuilder(uri.Scheme, String.Join(".", hosts)).ToString();
                        return Redirect(urlWithQuery);
                    }
                }
            }

            string device;
            // The stored device type is added to returnUrl unless it already mentions deviceType.
            // Example: a null returnUrl with device "mobile" becomes "?deviceType=mobile"; "?a=1"
            // becomes "?a=1&deviceType=mobile".
            if (string.IsNullOrEmpty(returnUrl) || !returnUrl.Contains(DEVICE_TYPE))
            {
                device = Account.AccountService.GetUserSettings(httpContextCore.Request.Cookies, DEVICE_TYPE);
                if (!string.IsNullOrEmpty(device))
                {
                    if (string.IsNullOrEmpty(returnUrl))
                    {
                        returnUrl = "?" + DEVICE_TYPE + "=" + device;
                    }
                    else
                    {
                        returnUrl = returnUrl + "&" + DEVICE_TYPE + "=" + device;
                    }
                }
            }
            Uri result;
            if (!string.IsNullOrEmpty(returnUrl)
                && Uri.TryCreate(returnUrl, UriKind.RelativeOrAbsolute, out result))
            {
                Uri retUrl;
                if (!Uri.TryCreate(returnUrl, UriKind.Absolute, out retUrl))
                {
                    // A relative returnUrl starting with "?" merges into the target's query: with
                    // no query yet it goes through GetRedirectUrlPreservingQuery again, otherwise
                    // it is appended after "&". Example: target .../Main.aspx?a=1 and
                    // "?deviceType=m" give .../Main.aspx?a=1&deviceType=m.
                    if (returnUrl[0] == '?')
                    {
                        if (string.IsNullOrEmpty(new Uri(urlWithQuery).Query))
                        {
                            urlWithQuery = GetRedirectUrlPreservingQuery(urlWithQuery + returnUrl);
                        }
                        else
                        {
                            urlWithQuery = urlWithQuery + "&" + returnUrl.Substring(1);
                        }
                    }
                    else
                    {
                        // Any other relative returnUrl replaces the target only when it matches a
                        // configured AllowRedirection entry.
                        string tmpRetUrl;
                        if (AllowRedirection(returnUrl, out tmpRetUrl))
                        {
                            urlWithQuery = tmpRetUrl;
                        }
                    }
                }
                else if (string.Compare(retUrl.Host, requestUri.Host, StringComparison.InvariantCultureIgnoreCase) == 0 ||
                    (WebServiceHelper.IsLocalHost(retUrl.Host) && WebServiceHelper.IsLocalHost(requestUri.Host)))
                {
                    // An absolute returnUrl is taken when its host equals the request host
                    // ignoring case, or when both hosts are localhost.
                    urlWithQuery = returnUrl;
                }
                else
                {
                    // Otherwise it is taken only when its host matches the host of the session's
                    // server URL; any other absolute URL is ignored and the application URL
                    // stands.
                    sessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
                    string contextHost = sessionContext == null || string.IsNullOrEmpty(sessionContext.ServerURL())
                    ? null
                    : new UriBuilder(sessionContext.ServerURL()).Host;
                    if (string.Compare(retUrl.Host, contextHost, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        urlWithQuery = returnUrl;
                    }
                }
            }

            if (!accountService.IsFrameLogin(httpContextCore.Request.Cookies, cookies))
            {
                // For a non-frame login into /modules/selfservice/, a same-host returnUrl
                // containing "modules/selfservice/#" replaces the target, which is then mapped by
                // _GetSelfServiceMobileRedirect.
                if (!string.IsNullOrEmpty(url) && url.ToLower().Trim().IndexOf("/modules/selfservice/") >= 0)
                {
                    Uri selfServiceUri;
                    if (returnUrl !=null && returnUrl.ToLower().Contains("modules/selfservice/#")
                        && Uri.TryCreate(requestUri, returnUrl, out selfServiceUri)
                        && string.Compare(selfServiceUri.Host, requestUri.Host, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        urlWithQuery = selfServiceUri.AbsoluteUri;
                    }
                    return Redirect(_GetSelfServiceMobileRedirect(urlWithQuery));
                }
                return Redirect(urlWithQuery);
            }
            else
            {
                // Frame logins go through FrameRedirect with the final URL as its url query value,
                // which IsFrameRedirectUrlValid checks there.
                return RedirectToAction("FrameRedirect", new { url = urlWithQuery });
            }
        }

        private bool AllowRedirection(string returnUrl, out string retUrl)
        {
            // retUrl is empty unless a match is found.
            retUrl = string.Empty;
            returnUrl = HttpUtility.UrlDecode(returnUrl);

            if (string.IsNullOrEmpty(returnUrl))
                return false;

            var allowRedirection = _securitySection.AllowRedirection;

            // Accepts the decoded returnUrl only on an exact, case-insensitive match with an
            // entry's Url; partial or prefix matches are refused.
            for (int i = 0; i < allowRedirection.Count; i++)
            {
                if (string.Compare(allowRedirection[i].Url, returnUrl, true) == 0)
                {
                    retUrl = returnUrl;
                    return true;
                }
            }

            return false;
        }

        private string _GetSelfServiceMobileRedirect(string absoluteUrl)
        {
            string absoluteSelfServiceUrl = absoluteUrl;
            var retriveDatahelper = new RetrieveDataHelper();
            var dataSource = new DataSourceProvider();

            ISessionContext SessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);

            var sessionContext = SessionContext;
            string[] url = absoluteUrl.Split(new string[] { "/?" }, StringSplitOptions.None);

            if (url.Length > 1)
            {
                string itemId = null;
                string itemType = null;
                string[] param = url[1].Split('&');
                bool knowledgeExists = false;
                bool ssmKnowledgeExists = false;
                string knowledgeDefaultCateogry= string.Empty;
                string knowledgeDefaultSubCateogry = string.Empty;
                string knowlegeDefaultQuery = string.Empty;
                string knowledgeDefaultSubQuery = string.Empty;
                // Pairs are split on '=' and those without a value are skipped; scanning stops
                // once both itemId and itemType are seen, so later parameters, including category
                // defaults, are ignored. Category values are lowercased, while itemId and itemType
                // keep their case.
                foreach (string cmd in param)
                {
                    string [] keys = cmd.Split('=');
                    if (keys.Length < 2)
                    {
                        continue;
                    }
                    string getKey = keys[0].ToLower().Trim();
                    string itemValue = keys[1].ToLower().Trim();
                    if (keys[0].ToLower().Trim() == "commandid" && keys[1].ToLower().Trim() == "ssmknowledge")
                    {
                        ssmKnowledgeExists = true;
                    }
                    switch (getKey)
                    {
                        case "categoryid": 
                                knowledgeDefaultCateogry = itemValue;
                            break;
                        case "subcategoryid": 
                                knowledgeDefaultSubCateogry = itemValue; 
                            break;
                        case "categoryquery": 
                                knowlegeDefaultQuery = itemValue;
                            break;
                        case "subcategoryquery":
                                knowledgeDefaultSubQuery = itemValue;
                            break;
                    }
                    if (keys[0].ToLower().Trim() == "commandid" && keys[1].ToLower().Trim() == "showknowledgearticle")
                    {
                        knowledgeExists = true;
                    }
                    if (keys[0].ToLower().Trim() == "itemid")
                    {
                        itemId = keys[1];
                    }
                    else if (keys[0].ToLower().Trim() == "itemtype")
                    {
                        itemType = keys[1];
                    }                    
                    if (itemId != null && itemType != null)
                    {
                        break;
                    }
                }

                // An ssmknowledge command takes precedence: a knowledge URL built from the first
                // non-empty default is returned, and with no defaults processing continues with
                // itemId.
                if (ssmKnowledgeExists)
                {
                    string knowledgeUrlWithDefaultValues = _GetSSMknowledgeStringWithDefaults(url, knowledgeDefaultCateogry, knowledgeDefaultSubCateogry, knowlegeDefaultQuery, knowledgeDefaultSubQuery);
                    if (!string.IsNullOrEmpty(knowledgeUrlWithDefaultValues))
                    {
                        return knowledgeUrlWithDefaultValues;
                    }
                }
                if (!string.IsNullOrEmpty(itemId))
                {

                    // When the session has no role yet, the session context is reloaded by session
                    // key before the lookup.
                    if (string.IsNullOrEmpty(SessionContext.CurrentRole()))
                    {
                        sessionContext = dataSource.GetSessionContext(SessionContext.SessionKey());
                    }
                    WebServiceBusinessObject boInstance = null;
                    // Approval vote items are looked up by ParentLink_RecID and then by
                    // SecondParentLink_RecID, knowledge articles by RecId, and everything else by
                    // ParentLink_RecID.
                    if (itemType != null && itemType.Equals("FRS_ApprovalVoteTracking", StringComparison.InvariantCultureIgnoreCase))
                    {
                        boInstance = retriveDatahelper.GetBusinessObjectInstance(sessionContext, "Frs_MyItem", itemId, null,
                            "ParentLink_RecID", itemType);
                        if (boInstance == null)
                        {
                            boInstance = retriveDatahelper.GetBusinessObjectInstance(sessionContext, "Frs_MyItem", itemId, null,
                                "SecondParentLink_RecID", itemType);
                        }
                    }
                    else if (knowledgeExists)
                    {
                        boInstance = retriveDatahelper.GetBusinessObjectInstance(sessionContext, "Frs_Knowledge", itemId, null,
                            "RecId", "");

                        if(boInstance == null)
                        {
                            // A knowledge article that cannot be found falls back to the knowledge
                            // base home.
                            return url[0] + "/#knowledgeBase";
                        }

                        absoluteSelfServiceUrl = url[0] + "/#knowledgeBase/view/" + boInstance.RecID;
                    }
                    else
                    {
                        boInstance = retriveDatahelper.GetBusinessObjectInstance(sessionContext, "Frs_MyItem", itemId, null,
                            "ParentLink_RecID", "");
                    }
                    
                    if (!knowledgeExists)
                    {
                        if (boInstance == null)
                        {
                            return url[0] + "/#myItems/list";
                        }
                        absoluteSelfServiceUrl = url[0] + "/#myItems/view/" + boInstance.RecID;
                    }
                }
            }
            return absoluteSelfServiceUrl;
        }

        private static string _GetSSMknowledgeStringWithDefaults(string[] splittedString, string knowledgeDefaultCateogry, string knowledgeDefaultSubCateogry, string knowlegeDefaultQuery, string knowledgeDefaultSubQuery)
        {
            string finalUrl = string.Empty;
            string requestUrl = string.Empty;
            requestUrl = splittedString[0] + "/#knowledgeBase";
            if (!string.IsNullOrEmpty(knowledgeDefaultCateogry))
            {
                finalUrl = requestUrl + "/category" +"/"+ knowledgeDefaultCateogry;
            }
            else if (!string.IsNullOrEmpty(knowledgeDefaultSubCateogry))
            {
                finalUrl = requestUrl + "/subcategory" + "/" + knowledgeDefaultSubCateogry;
            }
            else if (!string.IsNullOrEmpty(knowlegeDefaultQuery))
            {
                finalUrl = requestUrl + "/categoryquery" + "/" + knowlegeDefaultQuery;
            }
            else if (!string.IsNullOrEmpty(knowledgeDefaultSubQuery))
            {
                finalUrl = requestUrl + "/subcategoryquery" + "/" + knowledgeDefaultSubQuery;
            }
            return finalUrl == string.Empty ? finalUrl : WebUtility.UrlDecode(finalUrl);
        }
        
        internal void EnsureAccountService()
        {
            // Initializes the login context and runs SecurityController.DoAuth on the current
            // request at most once per controller instance.
            if (!IsAccountServiceInitialized)
            {
                var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                accountService.InitializeLoginContext(System.Web.HttpContext.Current.Items, httpContextCore);
                SecurityController.DoAuth(System.Web.HttpContext.Current);
                IsAccountServiceInitialized = true;
            }
        }
        #endregion Helpers

        #region EULA Check

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AcceptEula(EULAViewModel model)
        {
            var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            CurrentRequest CurrentSsmRequest = new CurrentRequest(httpContextCore.Request);
            var sessionContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
            try
            {
                // An unchecked box sends the user back to Login; a checked one records acceptance
                // for the context tenant and the session login ID, then redirects through
                // RedirectToUrl. Failures are shown on the EULA view with the posted model.
                if (!model.EULAacceptance)
                {
                    return RedirectToAction("Login");
                }
                else if (model.EULAacceptance)
                {
                    AcceptTenantEula(accountService.GetContextTenantId(this.HttpContext.Items,httpContextCore), sessionContext.LoginID(), CurrentSsmRequest.SessionContext);
                    return RedirectToUrl(model.ReturnUrl);
                }
                else
                {
                    throw new Exception();
                }
            }
            catch(Exception ex)
            {
                this.ModelState.AddModelError(string.Empty, S._S(ex.Message));
                return View(model);
            }
        }

        /// <summary>
        /// Loads the localized heading and acceptance text plus the active EULA for the given
        /// language, which defaults to en-US; FormEulaViewModel calls it without a language.
        /// </summary>
        private EULAViewModel GetEulaPageContent(string userLangauge = "en-US")
        {
            try
            {
                EULAViewModel model = new EULAViewModel
                {
                    EULAheading = S._S("End User License Agreement"),
                    EULAacceptanceText = S._S("I accept the terms of use")
                };

                var configServiceApi = ServiceFactory.GetService<IConfigServiceAPI>();
                model.EULALicenseContent = configServiceApi.GetActiveEula(userLangauge);
                return model;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the EULA view model with the decoded return URL, the role to apply after
        /// acceptance and whether the user came from an already authorized session: true from Login
        /// GET, false from the form login and SelectRole.
        /// </summary>
        private EULAViewModel FormEulaViewModel(string role, string returnUrl, bool isUserCached)
        {
            try
            {
                returnUrl = HttpUtility.UrlDecode(returnUrl);
                EULAViewModel model = GetEulaPageContent();
                model.SelectedRole = role;
                model.ReturnUrl = returnUrl;
                model.EULAacceptance = false;
                model.IsUserCached = isUserCached;
                return model;
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void AcceptTenantEula(string tenantId, string userLoginId, ISessionContext context)
        {
            // Resets the merged tenant-settings cache entry for the session's application before
            // recording acceptance against the tenant record ID.
            var appConfig = Management.ManagementInstance.GetApplicationConfigurationById(tenantId);
            var mergedSettingsCacheKey = HeatCacheKeyFactory.GetTenantSettingsKey(context.ApplicationID(), HeatCacheKeyFactory.TenantSettingsType.Merged);
            HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(mergedSettingsCacheKey) });
            var configServiceApi = ServiceFactory.GetService<IConfigServiceAPI>();
            configServiceApi.AcceptEulaForTenant(appConfig.TenantRecordID, userLoginId);
        }

        private bool IsEulaAcceptanceRequired(string appId, ISessionContext sessionContext)
        {
            // No acceptance is required when the signing service URL app setting is non-empty.
            if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["DocuSignServiceURL"]))
            {
                return false;
            }

            // Only sessions allowed to run the admin tool are checked; the tenant configuration's
            // RequireEulaAcceptance flag then decides.
            if (DataLayer.Security.Authorization.CanRunAdminTool(sessionContext))
            {
                var appConfig = Management.ManagementInstance.GetApplicationConfigurationById(appId);
                if (appConfig == null)
                {
                    // if for some reason appconfig is null then we need to exit as
                    // we cannot check for the EulaAcceptance.
                    return false;
                }
                if (appConfig.RequireEulaAcceptance)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        private void CleanupSessionFromCache(string tenantId, string sessionId)
        {
            // Removes one user-session entry from the cache; a ThreadAbortException is rethrown so
            // request aborts still pass up, while any other failure is logged and ignored, letting
            // the session loop in Login continue.
            try
            {
                var userSessionCacheKey = HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId);
                HeatCacheController.Cache.Delete(userSessionCacheKey.ToString());
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                _logger.LogError(
                    SubSystemID.FileServer,
                    LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                    ex,
                    "Cache reset notification failed.",
                    System.Web.HttpContext.Current.Request.UserHostAddress
                );
            }
        }

       private List<string> GetHostFromCache()     
        {            
            // Returns the lowercased allowed host list, cached under "ISMAvailableHosts" after the
            // first load and inserted only when the shared cache does not already hold that key.
            // On any error it logs and returns null, which makes the host check in RedirectToUrl
            // fail.
            var serverContext = accountService.GetCurrentSessionContext(this.HttpContext.Items);
            try
            {
                string cacheKey = "ISMAvailableHosts";
                List<string> cachedHostList;

                if (this.cacheExtension.TryGetValue<List<string>>(cacheKey, out cachedHostList))
                {
                    return cachedHostList;
                }
                else
                {
                    cachedHostList = GetAllAvailableHost();

                    if (!HeatCacheController.Cache.Contains(cacheKey))
                        this.cacheExtension.Insert<List<string>>(cacheKey, cachedHostList);
                    return cachedHostList;
                }
            }
            catch(Exception ex)
            {
                var httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                _logger.LogError(
                    "In-ValidHost",
                    SubSystemID.ServiceAPI,
                    LoggingContext.FromHttpContext(httpContextCore, string.Empty, string.Empty),
                    ex,
                    "Unable to fetch the hostname",
                    null
                );
                return null;
            }
        }

        private List<string> GetAllAvailableHost()
        {
            // Turns each configured tenant host into its lowercased host name through UriBuilder,
            // which assumes http when an entry has no scheme; an entry that cannot be parsed
            // throws and is handled by GetHostFromCache.
            var list = CentralConfigHelper.GetTenantHost();
            List<string> hostList = new List<string>();
            foreach (var host in list)
            {
                UriBuilder builder = new UriBuilder(host);
                if (builder != null && !string.IsNullOrEmpty(builder.Host))
                {
                    hostList.Add(builder.Host.ToLower());
                }
                
            }
            return hostList;
        }
        #endregion EULA Check
    }
}
