/*
 * Exposes an ASMX script web service that browser clients call to start, check, renew and end a
 * user session, and to fetch role, language, user, feature-flag and version data. Most web methods
 * first assert the session or a permission through inherited AppWebService helpers, then hand the
 * work to SessionController, LocalizationController, DataLayer security classes or the config
 * service, and many wrap that work in a LogHelperBlockTimer that is ended just before returning.
 * SetBasicSessionStatus builds a SessionStatus from inherited session properties, per-session keys
 * and app settings, and InitializeSession, CheckSession and ChangePassword all rely on it. Logout
 * runs through LogoutInternal, which either hands off to the Identity Server logout page or clears
 * the session locally and prefers an external end-session URL. A static Logout overload does the
 * server-side cleanup of history, the session record and caches from just an ISessionContext.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Web.Services;
using HEAT.BrandingSettings.Contract;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using SaaS.Shared;
using SaaS.WebUI.Account;
using SaaS.WebUI.Action;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.IdentityServer;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.Management;
using SaaS.WebUI.Models;
using SaaS.WebUI.Security;
using ServiceManager.Service.Common;
using static SaaS.WebUI.Global;
using SaaS.WebUI.Context;
using ServiceManager.Logging;
using HEAT.MetricsServer.Cache.Abstract;
using Ninject;
using Ninject.Web.Common;
using HEAT.ServiceHelpers.Features;
using DataLayer;
using DataLayer.Features;
using CentralConfig.Contract;
using DataLayer.Localization;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Session : AppWebService
    {
        /// <summary>
        /// App setting names and fallbacks read by SetBasicSessionStatus. A value that is blank,
        /// not an integer or below the LowestValue constant is replaced by the default string. For
        /// example, MaxDecisionLinks "1" fails the minimum of 2 and becomes "40".
        /// </summary>
        const string IsCoreEnvironment = "IsCoreEnvironment";
        const string MaxDecisionLinks = "MaxDecisionLinks";
        const string MaxDecisionLinksDefaultValue = "40";
        const int MaxDecisionLinksLowestValue = 2;

        /// <summary>
        /// The same scheme applies to UpdateObjectMaxRow: "0" fails the minimum of 1 and becomes
        /// "500", while "750" is passed through unchanged.
        /// </summary>
        const string UpdateObjectMaxRow = "UpdateObjectMaxRow";
        const string UpdateObjectMaxRowDefaultValue = "500";
        const int UpdateObjectMaxRowLowestValue = 1;

        /// <summary>
        /// Static, so every service instance shares one logger. It logs cache invalidation failures
        /// and feature lookup failures, and it supplies the tenant log level.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Resolved in both constructors. InitializeSession reads the active tenant through it.
        /// </summary>
        private IConfigServiceAPI configServiceAPI;

        public Session()
        {
            this.configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
        }

        /// <summary>
        /// Passes the ASP.NET Core context to the base class and resolves the config service in the
        /// same way as the parameterless constructor.
        /// </summary>
        public Session(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
            this.configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
        }

        /// <summary>
        /// Builds the full page-load status. The RTL culture cookie is written from
        /// AvailableLanguages, which SetBasicSessionStatus fills only for an authorized user with a
        /// role applied, so the order of these two calls matters.
        /// </summary>
        [WebMethod(Description = "Initialize Client state on page load")]
        public HEAT.WebUI.Security.Session.SessionStatus InitializeSession()
        {
            // The timer starts before AppAssert. If the assertion throws, EndTimingAndWriteLog is
            // never reached and no timing entry is written.
            LogHelperBlockTimer _ = new LogHelperBlockTimer(new SaaS.WebUI.SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current)), "Session:InitializeSession");
            this.AppAssert();
            HEAT.WebUI.Security.Session.SessionStatus status = new HEAT.WebUI.Security.Session.SessionStatus();
            SetBasicSessionStatus(status);
            SaaS.WebUI.RightToLeftTextCultureController.SetRTLTextCulturesCookie(status.AvailableLanguages);

            // The tenant is looked up by the session's application id, and IsFedRamp is copied
            // directly from the result.
            var tenantConfiguration = this.configServiceAPI.GetActiveTenantById(SessionContext.ApplicationID());
            status.LogoutOnSessionExpiry = DataLayer.Security.AccountLockingController.LogoutOnSessionExpiry(SessionContext);
            status.IsFedRamp = tenantConfiguration.IsFedRamp;

            _.EndTimingAndWriteLog();
            return status;
        }

        /// <summary>
        /// Returns the same basic status as InitializeSession but skips the cookie, the tenant
        /// lookup and the timing, which keeps frequent polling cheap.
        /// </summary>
        [WebMethod(Description = "Lightweight session state check")]
        public HEAT.WebUI.Security.Session.SessionStatus CheckSession()
        {
            AppAssert();
            HEAT.WebUI.Security.Session.SessionStatus status = new HEAT.WebUI.Security.Session.SessionStatus();
            SetBasicSessionStatus(status);
            return status;
        }

        /// <summary>
        /// Reports session liveness as a boolean instead of an error. The catch is bare, so any
        /// exception raised during the assertion counts as no session.
        /// </summary>
        [WebMethod]
        public bool Ping()
        {
            try
            {
                SessionAssert(200);  //Assert session exist with minimum PerkID.DummyDisplay permission
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs with EnableSession = false and records the lock as a BruteForceLock for the given
        /// login id.
        /// </summary>
        [WebMethod(EnableSession = false)]
        public void LockAccount(String loginId)
        {
            DataLayer.Security.AccountLockingController.LockAccount(new DataLayer.Security.AccountLockInfo(loginId), DataLayer.LockType.BruteForceLock, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public void UnlockAccount(String loginId)
        {
            DataLayer.Security.AccountLockingController.UnlockAccount(new DataLayer.Security.AccountLockInfo(loginId), SessionContext);
        }

        /// <summary>
        /// Both public logout methods share LogoutInternal. This one takes the provider name stored
        /// in the session, and LogoutWithProvider lets the caller supply it.
        /// </summary>
        [WebMethod(Description = "Clear session state")]
        public String Logout()
        {
            return LogoutInternal(SessionContext.AuthProviderName());
        }

        [WebMethod(Description = "Clear session state")]
        public String LogoutWithProvider(string ssoProviderName)
        {
            return LogoutInternal(ssoProviderName);
        }

        /// <summary>
        /// Returns the URL the client should navigate to after logout, not a status.
        /// </summary>
        string LogoutInternal(string ssoProviderName)
        {
            var currentContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            // if Identity Server browser authentication is enabled, redirect user to Identity Server logout page to ensure all the session cookies are removed after logout                       
            if (HEAT.ServiceHelpers.Security.OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(currentContext))
            {
                // This early return skips every local logout step in this method, including the
                // call to AccountService.Logout further down.
                return SaaS.WebUI.UrlResolver.ResolveUrl(currentContext.Request, "~/Account/Logout");
            }

            // single sign on logout is handled in the client side, redirecting the user to IDP single sign out handler if user has signed in with external IDP
            var idpEndSessionEndpointUrl = OIDCHelper.GetEndSessionUrl(System.Web.HttpContext.Current);

            ContextConverter.Convert(SessionContext);
            
            // AccountService performs the local logout, adds the cookies to send, and returns the
            // local post-logout URL.
            String localLogoutUrl = new AccountService().Logout(SessionContext, ContextConverter.Convert(this.SendCookies), this.AppPath, true);

            // if user has signed in by using Identity Server's session, we will first log user out locally(clear local session) and then
            // redirect user to Identity Server SessionCookieMiddleware logout URL, the IdentityServer's session will be ended during the processing     
            return idpEndSessionEndpointUrl ?? localLogoutUrl;
        }

        /// <summary>
        /// Entry point for callers that hold only an ISessionContext. It uses the provider name
        /// recorded in that context.
        /// </summary>
        public static String Logout(ISessionContext sessionContext, bool deleteSessionRecord)
        {
            return Logout(sessionContext, deleteSessionRecord, sessionContext.AuthProviderName());
        }

        /// <summary>
        /// Cleanup order: if a session id exists, it traces the logout (except for the
        /// "InternalServices" login), notifies security history, and optionally removes the stored
        /// session and its cache entry. It then drops the identity store table-name cache when a
        /// login id is present. Finally it returns String.Empty when no provider name is given, or
        /// otherwise the result of the external SSO logout.
        /// </summary>
        static String Logout(ISessionContext sessionContext, bool deleteSessionRecord, string ssoProviderName)
        {
            string session_id = sessionContext.SessionId();

            if (!string.IsNullOrEmpty(session_id))
            {
                if (sessionContext.LoginID() != "InternalServices")
                    DataLayer.Security.SecurityHistory.SecurityTrace.Instance.TraceEvent(new DataLayer.Security.SecurityHistory.AuthorizedSecurityEvent(sessionContext, DataLayer.Security.SecurityHistory.SecurityEventType.UserLogoutFirstStep));

                DataLayer.Security.SecurityHistory.SecurityHistoryController.OnLogout(sessionContext);

                if (deleteSessionRecord)
                {
                    // Removes the session record from central config before invalidating the
                    // cached copy.
                    ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().RemoveSession(sessionContext.ApplicationID(), session_id);
                    // invalidate user session cache
                    try
                    {
                        // A cache delete failure is logged and not rethrown, so logout still
                        // completes. ThreadAbortException is rethrown first so that a request
                        // abort is not swallowed by the general catch.
                        HEAT.Cache.HeatCacheController.Cache.Delete(HEAT.Cache.HeatCacheKeyFactory.GetUserSessionKey(sessionContext.ApplicationID(), session_id));
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Falls back to the "SystemLog" context when the session carries no
                        // application id.
                        var loggingContext = string.IsNullOrEmpty(sessionContext.ApplicationID()) ? LoggingContext.FromParameters("SystemLog") : LoggingContext.FromSessionContext(sessionContext);
                        _logger.LogError(SubSystemID.COMMON, loggingContext, ex, System.Web.HttpContext.Current.Request.UserHostAddress);
                    }
                }
            }

            if (!String.IsNullOrEmpty(sessionContext.LoginID()))
            {
                DataLayer.IdentityStore.DeleteUserTableNameCache(sessionContext.LoginID(), sessionContext.ApplicationID());
            }

            if (String.IsNullOrEmpty(ssoProviderName))
            {
                return String.Empty;
            }

            return DataLayer.Security.Sso.SsoLoginController.ExternalLogout(sessionContext.SsoLoginId(), ssoProviderName, sessionContext.SsoSessionIndex(), sessionContext.ApplicationID());
        }

        /// <summary>
        /// Makes the same application-id-based choice of logging context as the inline logic in
        /// Logout. GetUserFeature uses it.
        /// </summary>
        private static LoggingContext MakeLoggingContext(ISessionContext sessionContext)
        {
            return !String.IsNullOrEmpty(sessionContext.ApplicationID()) ? LoggingContext.FromSessionContext(sessionContext) : LoggingContext.FromParameters("SystemLog");
        }

        /// <summary>
        /// Passes SendCookies, so any cookies issued during authorization are sent back with this
        /// response.
        /// </summary>
        [WebMethod(Description = "Authorization request processing")]
        public HEAT.WebUI.Security.Session.AuthStatus Authorize(string Username, string Password, string AppId, Int32 tzoffset, string timezoneName)
        {
            return SessionController.Authorize(Username, Password, AppId, tzoffset, timezoneName, Context, ContextConverter.Convert(this.SendCookies), this.AppPath);
        }

        /// <summary>
        /// Re-authorizes with an optional role. If authorization succeeds, a role is assigned, and
        /// the controller did not already pick the default role, the active role is selected
        /// explicitly. The CSRF token from that new session status is copied onto the returned auth
        /// status so the client keeps a matching token.
        /// </summary>
        [WebMethod(Description = "Authorization request processing and select role if given")]
        public Object RenewSession(string Username, string Password, string Role, string AppId, Int32 tzoffset, string timezoneName)
        {
            bool isDefaultRoleSelected = false;
            var authStatus = SessionController.Authorize(Username, Password, AppId, tzoffset, timezoneName, Context, ContextConverter.Convert(this.SendCookies), this.AppPath, out isDefaultRoleSelected, Role);

            if (authStatus.Authorized && !isDefaultRoleSelected && authStatus.RoleAssigned)
            {
                var sessionStatus = SessionController.SelectRole(authStatus.ActiveRole, SessionContext, Context, true);
                authStatus.SessionCsrfToken = sessionStatus.SessionCsrfToken;
            }

            return authStatus;
        }

        [WebMethod]
        public bool AuthenticateFRSAdmin(string email, string password)
        {
            return SessionController.AuthenticateFRSAdmin(email, password, System.Web.HttpContext.Current, this.SendCookies, this.AppPath);
        }

        /// <summary>
        /// Returns an empty array when no application is attached. On that path the timer is not
        /// ended.
        /// </summary>
        [WebMethod(Description = "Return roles list for logged in User")]
        public RoleDataNameDisplayPair[] GetRolesList()
        {
            this.AuthAssert(PerkID.SystemConfig); //All Users should have permission to execute this method
            LogHelperBlockTimer _ = new LogHelperBlockTimer(this.SessionContext, "Session:GetRolesList");
            if (!AppAttached)
            {
                return new RoleDataNameDisplayPair[0];
            }

            List<RoleDataNameDisplayPair> userRoles = DataLayer.Security.Authorization.GetCurrentUserRolewithURL(this.SessionContext);

            _.EndTimingAndWriteLog();
            return userRoles.ToArray();
        }

        [WebMethod(Description = "")]
        public List<string[]> GetLanguagesList()
        {
            this.AuthAssert(PerkID.SystemConfig); //All Users should have permission to execute this method
            LogHelperBlockTimer _ = new LogHelperBlockTimer(this.SessionContext, "Session:GetLanguagesList");

            var languages = LocalizationController.GetLanguagesList(this.SessionContext);

            _.EndTimingAndWriteLog();
            return languages;
        }

        /// <summary>
        /// Returns one [LanguagePack, display name] pair per distinct language pack, keeping the
        /// first culture seen for each pack. A trailing parenthesized part is cut off the display
        /// name: "English (United States)" and "English (United Kingdom)" sharing pack "en" produce
        /// the single entry {"en", "English"}.
        /// </summary>
        [WebMethod(Description = "")]
        public List<string[]> GetEnabledLanguagesPack()
        {
            this.AuthAssert(PerkID.SystemConfig); //All Users should have permission to execute this method

            LogHelperBlockTimer _ = new LogHelperBlockTimer(this.SessionContext, "Session:GetEnabledLanguagesList");

            var languages = new List<string[]>();
            // Tracks the packs already emitted, so a pack is added only once no matter how many
            // cultures share it.
            var addedCultures = new List<string>();

            var enabledCultures = LocalizationController.GetEnabledCultures(this.SessionContext);

            foreach (CultureRecord cultureRecord in enabledCultures)
            {
                if (addedCultures.Contains(cultureRecord.LanguagePack) == false)
                {
                    var displayName = cultureRecord.DisplayName;
                    if (displayName.EndsWith(")"))
                    {
                        displayName = displayName.Substring(0, displayName.LastIndexOf("(")).TrimEnd();
                    }
                    addedCultures.Add(cultureRecord.LanguagePack);
                    languages.Add(new string[] { cultureRecord.LanguagePack, displayName });
                }
            }

            _.EndTimingAndWriteLog();
            return languages;
        }

        /// <summary>
        /// Requires MessageAccess rather than SystemConfig. It returns the enabled cultures
        /// together with the culture the client should show as selected.
        /// </summary>
        [WebMethod(Description = "")]
        public Object GetLanguageListWithSelection()
        {
            this.AuthAssert(PerkID.MessageAccess);

            LogHelperBlockTimer _ = new LogHelperBlockTimer(this.SessionContext, "Session:GetLanguageListWithSelection");

            var languages = LocalizationController.GetEnabledCultures(this.SessionContext);
            var currentContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            var request = new CurrentRequest(currentContext?.Request);

            // Requests that are not from a self-service role drop the cultures marked as
            // self-service only.
            if (!request.SelfServiceRole)
            {
                languages = languages.Where(l => !l.SelfServiceOnly).ToList();
            }

            //If the user requests a locale, use it
            string selectedCulture = DataLayer.CookieController.GetCookieValue(currentContext.Request.Cookies, ContextConst.CultureCookie);

            //If no locale specified, try get it from browser
            if (selectedCulture == null || !LocalizationController.IsValidCulture(selectedCulture))
            {
                selectedCulture = LocalizationController.ResolveBrowserLanguage();
            }

            // The candidate culture falls back to the global default when it is not enabled for
            // this application and role type. Example: cookie "xx" is invalid, so the browser's
            // "fr-FR" is tried; if that is not enabled, the default language is used.
            if (!LocalizationController.IsCultureEnabled(selectedCulture, SessionContext.ApplicationID(), request.SelfServiceRole))
            {
                selectedCulture = SaaS.WebUI.Global.Localization.DefaultLanguage;
            }

            // If the Culture is not in the enabled cultures list then set the selected culture to null.
            if (languages.Find((CultureRecord s) => s.CultureId == selectedCulture) == null)
            {
                selectedCulture = null;
            }

            _.EndTimingAndWriteLog();
            // The client reads the property names Languages and selectedCulture exactly as they
            // are written here.
            return new { Languages = languages, selectedCulture = selectedCulture };
        }

        /// <summary>
        /// Clears the application's cached metrics server config under the key
        /// "&lt;applicationId&gt;_MetricsServerConfig" before switching culture, so the next read
        /// does not get an entry cached before the change. The bootstrapper is disposed once the
        /// removal is done.
        /// </summary>
        [WebMethod(Description = "")]
        public string ChangeLanguage(String culture)
        {
            this.AuthAssert(PerkID.SystemConfig); //All Users should have permission to execute this method

            using (var bootstrapper = new Bootstrapper())
            {
                var cacheKey = string.Format("{0}_MetricsServerConfig",
                    System.Web.HttpContext.Current.Items[ContextConst.ApplicationId]);
                bootstrapper.Kernel.Get<IMemoryCacheRepository>().Remove(cacheKey);
            }

            var _ = new LogHelperBlockTimer(this.SessionContext, "Session:ChangeLanguage");

            // Passes the full request context to the controller and returns the localized text it
            // produces unchanged.
            var localizedText = LocalizationController.CheckNChangeLanguage(culture, this.Context);

            _.EndTimingAndWriteLog();
            return localizedText;
        }

        [WebMethod(Description = "Return available applications list")]
        public ArrayList GetApplicationsList()
        {
            var apps = SessionController.GetAllApplicationsList();
            return apps;
        }

        [WebMethod(Description = "Return available applications list")]
        public LoginInfo GetLoginInfo()
        {
            // Built from the inherited user, application id and request context.
            LoginInfo login_info = SessionController.GetLoginInfo(this.AppUser, this.ApplicationId, this.Context);
            return login_info;
        }

        [WebMethod(Description = "Accept Role for user")]
        public HEAT.WebUI.Security.Session.SessionStatus SelectRole(string sRole)
        {
            this.AuthAssert(PerkID.SystemConfig); //All Users should have permission to execute this method
            // Passes false as the last argument, while RenewSession passes true for the same call.
            return SessionController.SelectRole(sRole, SessionContext, Context, false);
        }

        /// <summary>
        /// Builds a basic status only to read IsAnonymous. Anonymous sessions are rejected with a
        /// localized message before any password work is done.
        /// </summary>
        [WebMethod(Description = "Changes user password")]
        public DataLayer.Security.ChangePasswordResult ChangePassword(String Old, String New, String Confirm)
        {
            this.AuthAssert(PerkID.SystemConfig); //All Users should have permission to execute this method

            var status = new HEAT.WebUI.Security.Session.SessionStatus();
            SetBasicSessionStatus(status);
            if (status.IsAnonymous)
            {
                var currentContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                throw new Exception(string.Format(S._S("Anonymous user is not allowed to change password", currentContext)));
            }

            try
            {
                // need to get the password hash algorithm from application configuration
                var appConfig = ManagementInstance.GetApplicationConfigurationById(this.SessionContext.ApplicationID());

                return DataLayer.Security.Authentication.ChangePassword(Old, New, Confirm, DataLayer.PasswordField.GetPasswordHashAlgorithm(appConfig.PasswordHashAlgorithm), SessionContext, new ExecuteAction());
            }
            catch (DataLayer.Security.SaaS.PasswordPolicyException e)
            {
                throw new UserInterfaceException(S._E(e.Message), e);
            }
        }

        /// <summary>
        /// Fills the status shared by the page-load, polling and password flows. It reads inherited
        /// session properties, request items, app settings and the stored session keys, and it
        /// writes only into the passed object.
        /// </summary>
        void SetBasicSessionStatus(HEAT.WebUI.Security.Session.SessionStatus data)
        {
            // AppName falls back to an empty string, while ConnectionName keeps a null application
            // id.
            data.AppName = this.ApplicationId ?? "";
            data.ConnectionName = this.ApplicationId;
            data.Authorized = this.IsAuthorized;
            data.RoleAssigned = this.AppRoleApplied;
            data.UserName = this.AppUser;
            data.ActiveRole = this.AppRole;
            data.IsSuperAdmin = AppDesignCtrl.IsSuperAdmin(this.SessionContext);
            // A bit test on the session perks: IsFRSAdmin is true only when the ChangeLogBrowsing
            // bit is set, whatever other bits are present.
            data.IsFRSAdmin = (SessionPerks & SessionController.SessionPerks.ChangeLogBrowsing) == SessionController.SessionPerks.ChangeLogBrowsing;
            data.BuildVersion = ManagementUtils.GetBuildVersion();
            data.ClientLogLevel = GetClientLogLevel();

            var currentContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            var request = new CurrentRequest(currentContext?.Request);
            // Role and language data are filled only for an authorized user with a role applied.
            // Otherwise HasMultipleRoles, ActiveRoleDisplayName and AvailableLanguages keep the
            // values a new SessionStatus starts with.
            if (this.IsAuthorized && this.AppRoleApplied)
            {
                List<RoleDataNameDisplayPair> userRoles = DataLayer.Security.Authorization.GetCurrentUserRolewithURL(this.SessionContext);
                data.HasMultipleRoles = userRoles.Count > 1;
                // ActiveRoleDisplayName is set only when the active role name matches one of the
                // user's roles.
                var currentRole = userRoles.Find(r => r.Name == data.ActiveRole);
                if (currentRole != null)
                {
                    data.ActiveRoleDisplayName = S._S(currentRole.DisplayName, ContextConverter.Convert(System.Web.HttpContext.Current));
                }
                IEnumerable<CultureRecord> enabledCultures = LocalizationController.GetEnabledCultures(this.SessionContext);
                if (!request.SelfServiceRole)
                {
                    enabledCultures = enabledCultures.Where(l => !l.SelfServiceOnly);
                }

                data.AvailableLanguages = enabledCultures.Select(
                    l => new NameDisplayPair()
                    {
                        Name = l.CultureId,
                        DisplayName = S._S(l.DisplayName, ContextConverter.Convert(System.Web.HttpContext.Current))
                    }).ToArray(); ;
            }

            bool imageManagerUseDB;
            // ImageManagerUseDB is assigned only when the setting parses as a boolean. A missing
            // or invalid value leaves the field unchanged.
            if (System.Boolean.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["ImageManagerUseDB"], out imageManagerUseDB))
            {
                data.ImageManagerUseDB = imageManagerUseDB;
            }

            // Looked up by AppName, which may be "", together with the session id. The keys and
            // the CSRF token are set only when session info is found, and IsAnonymous defaults to
            // false when it is not.
            var sessionInfo = SessionInfo.Get(data.AppName, this.SessionContext.SessionId());
            if (sessionInfo != null)
            {
                data.IPCMKey1 = sessionInfo.KeyInfo.IPCMKey1;
                data.IPCMKey2 = sessionInfo.KeyInfo.IPCMKey2;
                data.SessionCsrfToken = SecurityController.GetSessionCsrfTokenString(sessionInfo);
            }

            data.IsOnPremise = AppLoaderConfig.OnPremiseView;
            data.IsAnonymous = sessionInfo?.KeyInfo.IsAnonymous ?? false;

            // Defaults to false when the request item is missing or is not a boolean.
            data.IsMetaReadOnly = (Context.Items[ContextConst.IsMetaReadOnly] as bool?) ?? false;

            data.TimezoneName = this.SessionContext.TimezoneName();
            data.MetaReadOnlyExclusionList = (List<string>)Context.Items[ContextConst.MetaReadOnlyExclusionList];

            // The validated value is sent to the client as a string, not parsed into a number
            // here.
            string updateObjectMaxRowSetting = System.Configuration.ConfigurationManager.AppSettings.Get(UpdateObjectMaxRow);
            if (!IsValidIntAppSetting(updateObjectMaxRowSetting, UpdateObjectMaxRowLowestValue))
            {
                updateObjectMaxRowSetting = UpdateObjectMaxRowDefaultValue;
            }
            data.updateObjectMaxRow = updateObjectMaxRowSetting;

            string maxDecisionLinksSetting = System.Configuration.ConfigurationManager.AppSettings.Get(MaxDecisionLinks);
            if (!IsValidIntAppSetting(maxDecisionLinksSetting, MaxDecisionLinksLowestValue))
            {
                maxDecisionLinksSetting = MaxDecisionLinksDefaultValue;
            }
            data.AppSettings[MaxDecisionLinks] = maxDecisionLinksSetting;
            // Always set to "true" for every caller of this method.
            data.AppSettings[IsCoreEnvironment] = "true";

            bool useRoleCloningFeature;
            // Holds the inverse of the IsOnPremise setting: "true" gives false, "false" gives
            // true, and a missing or unparsable value gives true.
            data.UseRoleCloningFeature = bool.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["IsOnPremise"], out useRoleCloningFeature) ? !useRoleCloningFeature : true;
        }

        /// <summary>
        /// True only for a non-blank integer at or above the minimum. For example, "abc" is false,
        /// "1" with a minimum of 2 is false, "40" is true, and a value too large for int fails
        /// TryParse and is false.
        /// </summary>
        private bool IsValidIntAppSetting(string appSetting, int lowestValidNum)
        {
            int val;
            return !string.IsNullOrWhiteSpace(appSetting) && int.TryParse(appSetting, out val) && val >= lowestValidNum;
        }

        /// <summary>
        /// Maps the tenant's AJAX log level to the name the client logger expects. Any value not
        /// listed in the switch maps to "OFF".
        /// </summary>
        private string GetClientLogLevel()
        {
            LogLevel logLevel = _logger.GetTenantLogLevel(ApplicationId, SubSystemID.AJAX);
            {
                switch (logLevel)
                {
                    case LogLevel.ALL:
                        {
                            return "ALL";
                        }

                    case LogLevel.DEBUG:
                        {
                            return "DEBUG";
                        }

                    case LogLevel.INFO:
                        {
                            return "INFO";
                        }

                    case LogLevel.WARN:
                        {
                            return "WARN";
                        }

                    case LogLevel.ERROR:
                        {
                            return "ERROR";
                        }

                    case LogLevel.FATAL:
                        {
                            return "FATAL";
                        }

                    case LogLevel.OFF:
                        {
                            return "OFF";
                        }

                    default:
                        {
                            return "OFF";
                        }
                }
            }
        }

        /// <summary>
        /// Cache-aside lookup of the tenant config. On a miss the config is fetched from central
        /// config and cached with the default cache configuration.
        /// </summary>
        static CentralConfig.Contract.TenantConfig GetTenantConfig(string tenantId)
        {
            var cacheKey = SecurityController.GetTenantCofigurationCacheKey(tenantId).ToString();

            var tenantConfig = HEAT.Cache.HeatCacheController.Cache.GetValue<CentralConfig.Contract.TenantConfig>(cacheKey);
            if (tenantConfig == null)
            {
                try
                {
                    tenantConfig = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().GetActiveTenantById(tenantId);
                    HEAT.Cache.HeatCacheController.Cache.Insert(cacheKey, tenantConfig, new HEAT.Cache.Configuration.DefaultCacheConfiguration());
                }
                catch (Exception)
                {
                    // When the fetch fails, a null entry is cached with a 60-second in-memory
                    // expiration, so the fetch is retried after that period rather than on every
                    // call.
                    var cacheConfig = new HEAT.Cache.InMemory.Configuration.InMemoryCacheConfiguration();
                    cacheConfig.Expiration = TimeSpan.FromSeconds(60); //tenant config could change on central admin, the cache need to be reloaded after some time

                    //There is a chance , because of error, central config do not retutn any result. So putting a null value in key to mark active server unavailability 
                    HEAT.Cache.HeatCacheController.Cache.Insert<CentralConfig.Contract.TenantConfig>(cacheKey, null, cacheConfig);
                }
            }
            else if ((object)tenantConfig == (object)new TenantConfig())
            {
                tenantConfig = null;
            }

            return tenantConfig;
        }

        /// <summary>
        /// Neither of these two methods has a body beyond the session assertion. Calling them
        /// succeeds or fails purely on whether the session holds MessageAccess.
        /// </summary>
        [WebMethod(Description = "Retrieve messages for current user and cache it")]
        public void GetNewMessages()
        {
            this.SessionAssert(PerkID.MessageAccess);
        }

        [WebMethod(Description = "Retrieve messages for current user session")]
        public void ValidateSession()
        {
            this.SessionAssert(PerkID.MessageAccess);
        }

        /// <summary>
        /// Any failure, including a missing session, returns null instead of an error.
        /// </summary>
        [WebMethod(Description = "Get Telemetry Data")]
        public object GetTelemetryConfig()
        {
            try
            {
                return ServiceManager.Telemetry.TelemetryAPI.GetTelemetryConfigCached(SessionContext.ApplicationID(), SessionContext.LoginID());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Refreshes the session cookies, then returns the user's data with their roles and object
        /// fields attached.
        /// </summary>
        [WebMethod]
        public HEAT.WebUI.Security.Session.UserData GetUserData(Int32 tzoffset)
        {
            this.SessionAssert(PerkID.MessageAccess);
            LogHelperBlockTimer _ = new LogHelperBlockTimer(this.SessionContext, "Session:GetUserData");

            var sidCookie = HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(ContextConverter.Convert(Context));
            if (sidCookie != null)
            {
                var sessionInfo = ManagementInstance.ValidateSession(HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(ContextConverter.Convert(System.Web.HttpContext.Current)).Value, false);

                // corresponding cookie expiration does not have to be in sync with session cookie if neither org. FedRamp tenant, nor details screen session validation feature
                DateTime? loginActiveCookieExpiration = ((GetTenantConfig(SessionContext.ApplicationID())?.IsFedRamp ?? false) || DataLayer.Security.AccountLockingController.LogoutOnSessionExpiry(SessionContext)) ? new DateTime?(sessionInfo.KeyInfo.Expiration) : default(DateTime?);
                // Scopes the sid cookie to the application path before it is queued for sending.
                sidCookie.Path = this.AppPath;
                var cookies = ContextConverter.Convert(this.SendCookies);
                DataLayer.CookieController.AddCookie(cookies, sidCookie);
                DataLayer.CookieController.UpdateCookie(cookies, ContextConst.SessionActiveCookie, "1", this.AppPath, loginActiveCookieExpiration);
                // Merges the DataLayer cookies into the outgoing HTTP cookie list, keeping only
                // the latest value for each name.
                AddHttpCookies(this.SendCookies, cookies);
            }

            // The application path is read from the request items and passed to the controller.
            var data = SessionController.GetUserDataInternal(this.SessionContext, this.Context.Items[ContextConst.ApplicationPath] as string, Context);
            data.userRoleList = DataLayer.Security.Authorization.GetCurrentUserRolewithURL(this.SessionContext);
            data.ObjectFields =
                new SerializableDictionary<string, object>(DataLayer.Security.Authorization
                    .GetAllFieldsOfCurrentUserObject(this.SessionContext));

            _.EndTimingAndWriteLog();
            return data;
        }

        /// <summary>
        /// The prefix match ignores case because both sides are upper-cased, and only the first
        /// column of each role row is returned. Example: "ad" matches "Admin".
        /// </summary>
        [WebMethod(Description = "Get all availiable roles")]
        public string[] GetRoles(string nameStartsWith)
        {
            var roles = (new AppDesign(ContextConverter.Convert(System.Web.HttpContext.Current))).GetRoles(false);
            if (!string.IsNullOrEmpty(nameStartsWith))
            {
                return roles.Select(p => p[0]).Where(p=>p.ToUpper().StartsWith(nameStartsWith.ToUpper())).ToArray();
            }
            else
            {
                return roles.Select(p => p[0]).ToArray();
            }
        }

        /// <summary>
        /// Filters on the second column of each row and returns only the first two columns. An
        /// empty prefix returns every row that was fetched.
        /// </summary>
        [WebMethod(Description = "Get all availiable users")]
        public List<string[]> GetUsers(string nameStartsWith)
        {
            var users = (new AppDesign(ContextConverter.Convert(System.Web.HttpContext.Current))).GetRecentUsersWithLogins(1000);
           
            if (!string.IsNullOrEmpty(nameStartsWith))
            {
                return users.Where(p => p[1].ToUpper().StartsWith(nameStartsWith.ToUpper())).Select(p => new string[] { p[0], p[1] }).ToList();
            }
            else
            {
                return users.Select(p => new string[] { p[0], p[1] }).ToList();
            }
        }

        /// <summary>
        /// For an authenticated claims identity, it returns the session-check iframe URL (the "iss"
        /// claim value followed by "/connect/checksession"), the "aud" claim and the session_state
        /// claim. Any claim that is absent comes back as null, and an unauthenticated user gets
        /// null for the whole result.
        /// </summary>
        [WebMethod(Description = "Get IdentityServer options, required for session tracking")]
        public Object GetIdentityServerOptions()
        {
            var identity = Context.User?.Identity as ClaimsIdentity;
            if (identity != null && identity.IsAuthenticated)
            {
                return new
                {
                    CheckSessionIframeSrc = 
                        identity.FindFirst("iss")?.Value + "/connect/checksession",
                    ClaimsPrincipal = identity.FindFirst("aud")?.Value,
                    SessionState = identity.FindFirst("session_state")?.Value
                };
            }
            return null;
        }

        [WebMethod(Description = "Clear local cookies related to Identity Server session")]
        public Object ClearIdentityServerLocalCookies()
        {
            // Clears the cookies through the OWIN context of the current request. The method
            // always returns null.
            OwinStartup.ClearCookies(System.Web.HttpContextExtensions.GetOwinContext(Context));

            return null;
        }

        [WebMethod(Description = "Get version information in JSON format")]
        public string GetVersionInfo()
        {
            // DBRevision is null when no session info exists for this session. The expected
            // revision is always filled in.
            var versionInfo = new VersionInfoModel
            {
                TenantId = ApplicationId,
                DBRevision = SessionInfo.Get(ApplicationId, SessionContext.SessionId())?.KeyInfo.DBRevision,
                ExpectedDBRevision = DataLayer.MetaDBMaintain.ExpectedDBRevision()
            };

            return JsonConvert.SerializeObject(versionInfo);
        }

        /// <summary>
        /// A serializable copy of the fields of a feature evaluation, returned to script clients.
        /// </summary>
        [Serializable]
        public class UserFeatureFlag
        {
            public string Key;
            public string Provider;
            public FeatureFlagResultQuality Quality;
            public UserFeatureState State;
            public bool Enabled;
        }			

        [WebMethod(Description = "Return feature status")]
        public UserFeatureFlag GetUserFeature(string featureKey)
        {
            SessionAssert(PerkID.MessageAccess);

            var _ = new LogHelperBlockTimer(this.SessionContext, "Session:GetUserFeature");

            // A failed lookup is logged and returns null. The finally block ends the timer on
            // every path, including the return inside the try.
            try
            {
                var fflag = FeatureFactory.Instance.NewService(this.SessionContext).Feature(featureKey);
                return new UserFeatureFlag()
                {
                    Key = fflag.Key,
                    Provider = fflag.Provider,
                    Quality = fflag.Quality,
                    State = fflag.State,
                    Enabled = fflag.Enabled
                };
            }
            catch (Exception exception)
            {
                var loggingContext = MakeLoggingContext(this.SessionContext);
                _logger.LogError(SubSystemID.COMMON, loggingContext, exception, System.Web.HttpContext.Current.Request.UserHostAddress);
                return null;
            }
            finally
            {
                _.EndTimingAndWriteLog();
            }
        }

        /// <summary>
        /// Appends converted copies of the DataLayer cookies to the list. It then removes each
        /// cookie whose value differs from the first DataLayer cookie with the same name. Example:
        /// with sid="old" already in the list and sid="new" coming in, both are present after
        /// AddRange, and then sid="old" is removed.
        /// </summary>
        private void AddHttpCookies(List<System.Web.HttpCookie> httpCookies, List<DataLayer.HttpCookie> datalayerCookies)
        {
            httpCookies.AddRange(ContextConverter.Convert(datalayerCookies));
            // Iterates over a snapshot made by ToList, because Remove changes the list during the
            // loop.
            foreach (var httpCookie in httpCookies.ToList())
            {
                var datalayerCookie = datalayerCookies.Find(x => x.Name == httpCookie.Name);
                if (httpCookie.Value != datalayerCookie.Value)
                    httpCookies.Remove(httpCookie);
            }
        }
    }
}
