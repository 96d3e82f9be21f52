/*
 * Turns an external single-sign-on provider's response into a server session and a browser
 * redirect. ProcessAuthResponse is the entry point. It picks a debug or regular logger from the
 * relay-state cookie and lets the subclass read the response. It then rebuilds the login
 * parameters from relay state, or creates IdP-initiated ones, and may post a browser form to
 * collect the timezone. After that it resolves the provider record, validates the response, looks
 * up or auto-provisions the user and creates a session through ISsoResponseServerActions.
 * Subclasses supply response reading, validation and provisioning attributes, and may override how
 * the assertion is filled. The Log and tenantId fields are set during each ProcessAuthResponse
 * call and read by every later step, so the other methods only work once that call has reached
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.Sso;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using HEAT.Cache;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Utils;
using HEAT.Legacy.Authentication.Sso.Logging;
using CentralConfig.Contract;
using ServiceManager.Service.Common;
using SaaS.WebUI;
using HttpPostForm = HEAT.Legacy.Authentication.Sso.Utils.HttpPostForm;
using DataLayer.Extensions;
using ServiceManager.Authentication.Localization;
using System.Text.Json;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
using Severity = Uno.Authentication.Logging.Severity;
using S = ServiceManager.Authentication.Localization.S;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    /// <summary>
    /// The type parameters fix which response, assertion and provider-record types a concrete
    /// handler works with. Provider records returned by the server actions are only accepted when
    /// they are of type TSsoProviderInfo; records of any other type are treated as not found.
    /// </summary>
    public abstract class BaseAuthenticationResultHandler<TResponseType, TAssertion, TSsoProviderInfo>
		where TResponseType : class, ISsoAuthResponse
		where TAssertion : class, ISsoAuthAssertion
		where TSsoProviderInfo : SsoProviderRecord
    {

        #region Constants
        /// <summary>
        /// Name used when no timezone is known. A parameter set still carrying this name is treated
        /// as undetected. The browser script also falls back to it when detection returns nothing.
        /// </summary>
        private const string DefaultTimezoneName = "Etc/UTC";
        /// <summary>
        /// Key that DetectBrowserTimezone adds to the posted-back form.
        /// DetectTimezoneOrRedirectIfNeeded checks the request for it to tell the first pass from
        /// the return pass.
        /// </summary>
        private const string TimezoneDetectionFlag = "SaaSTimezoneDetected";
        #endregion // Constants

        #region Members

        /// <summary>
        /// Backend operations for tenant lookup, provider records, user lookup, provisioning and
        /// session creation. Assigned once in the constructor, which rejects null.
        /// </summary>
        private ISsoResponseServerActions serverActions;

        /// <summary>
        /// Null until ProcessAuthResponse creates it, then replaced on every call. All helper
        /// methods log through it, so they cannot run before that point. It is protected so that
        /// subclasses write to the same tenant log.
        /// </summary>
        protected SsoTenantLogger Log = null;

        /// <summary>
        /// Filled from the resolved login parameters' AppId. Read only through the TenantId
        /// property, which refuses an empty value.
        /// </summary>
        private string tenantId;

        #endregion // Members

        #region Subclass definition

        /// <summary>
        /// Result of FindHeatUserRecord: the local login id and the name of the provider the
        /// external login is registered under.
        /// </summary>
        private class HeatUserRecordResult
        {
            public string HeatLoginId;
            public string AuthProviderName;
        }

        #endregion // Subclass definition

        #region Abstract members

        /// <summary>
        /// Returns the provider response read from the request, or null when there is none, which
        /// routes to ProcessEmptyAuthResponse. Its RelayState is used to match the relay-state
        /// cookie.
        /// </summary>
        protected abstract TResponseType ReceiveResponse(HttpContext context);

        /// <summary>
        /// Returning false makes ProcessAuthAssertion throw. The provider passed in comes from the
        /// user lookup, so it can differ from the one first resolved from relay state or the issuer
        /// URL.
        /// </summary>
        protected abstract bool ValidateResponse (TResponseType authResponse, TAssertion assertion, TSsoProviderInfo providerInfo);

        /// <summary>
        /// Should return the email and names needed to create a user; a null result makes
        /// auto-provisioning fail with an exception.
        /// </summary>
        protected abstract AutoProvisioningInfo GetAutoProvisioningInfo(TAssertion authAssertion, TSsoProviderInfo providerInfo);

        #endregion // Abstract members

        #region Init & dispose

        /// <summary>
        /// Throws InvalidOperationException until ProcessAuthResponse has stored the AppId.
        /// Provider and user lookups therefore fail if they are called before the login parameters
        /// are resolved.
        /// </summary>
        protected string TenantId
        {
            get
            {
                if (string.IsNullOrEmpty(tenantId))
                    throw new InvalidOperationException("TenantID is not initialized.");
                return this.tenantId;
            }
        }

        protected ISsoResponseServerActions ServerActions
        {
            get { return serverActions; }
        }

        /// <summary>
        /// Authentication type used for the user lookup when no provider record is known yet.
        /// </summary>
        protected ExternalAuthenticationType ProviderType { get; private set; }

        /// <summary>
        /// The provider type is stored before the null check, but a null serverActions still aborts
        /// construction.
        /// </summary>
        public BaseAuthenticationResultHandler(ExternalAuthenticationType providerType, ISsoResponseServerActions serverActions)
        {
            this.ProviderType = providerType;
            if (serverActions == null)
            {
                throw new ArgumentNullException("Server actions are not initialized.");
            }
            this.serverActions = serverActions;
        }

        #endregion // Init & dispose

        #region External authentication interface implementation

        // Workflow:
        //		ECP
        //  1.  1a. Authenticate to IDP and receive/verify user attributes
        //      1b. Locate or create user record and create server session
        //      1d. Redirect to appId or diagnostics with ticket info or error

        // Main entry point
        public string ProcessAuthResponse(HttpContext context)
        {
            // Stays null if an exception occurs before the login parameters are resolved; the
            // catch block then falls back to the cookie parameters.
            SsoLoginParameters p = null;
            bool isDebugMode = false;

            // Look for cookie before receiving the response as checking if the response is debugged is based on the Relay State
            SsoLoginParameters cookieParameters = SamlUtils.GetRelayStateCookie(context, null, null);

            ISsoLogger inner;
            // The debug logger keeps its entries in memory. They are later serialized into the
            // timezone postback and posted to the diagnostics page, both of which cast InnerLogger
            // to DebugErrorLogImpl.
            if (cookieParameters != null && cookieParameters.IsDebugMode)
            {
                inner = new DebugErrorLogImpl();
                isDebugMode = true;
            }
            else
            {
                inner = new SsoErrorLogImpl();
            }

            this.Log = new SsoTenantLogger(inner);
            // Until the tenant is known, the request host name stands in as the log's tenant.
            this.Log.TenantId = context.Request.Host.Host;

            try
            {
                TResponseType authResponse = ReceiveResponse(context);
                // When no response was received the relay state is null, and the parameters are
                // looked up by cookie alone or created as IdP-initiated.
                p = InitailzeSsoLoginParameters(authResponse?.RelayState, context);
                // From here on the TenantId property returns a value, so provider and user lookups
                // become possible.
                tenantId = p.AppId;
                Log.TenantId = tenantId;

                // Only a non-null response goes through timezone detection, cookie removal and the
                // full login; a null one is passed to the overridable empty-response handler.
                if (authResponse != null)
                {
                    // Perform timezone resolution if needed
                    p = DetectTimezoneOrRedirectIfNeeded(context, p, isDebugMode);
                    // Remove cookie (because attempting to handle even if not successfull)
                    SamlUtils.RemoveRelayStateCookie(context, p.AppPath);
                    // Any exception thrown during provider resolution, validation, provisioning or
                    // session creation comes back to the catch block below.
                    return ProcessSuccessfulAuthResponse(authResponse, p, context);
                }

                return ProcessEmptyAuthResponse(authResponse, p, context); // redirect or error
            }
            catch (ThreadAbortException)
            {
                // Rethrown so that the catch-all below does not turn a thread abort into an error
                // redirect.
                throw;
            }
            catch (Exception ex)
            {
                this.Log.LogError(ex, "Initial request processing", ex.Message);
                string exMessage = "Authentication failed";
                bool IsExceededConcSessionError = false;
                // The exact type is compared, so only a ValidateSessionException whose reason is
                // the active-session limit switches to the concurrent-session message and flag.
                if (ex.GetType() == typeof(ValidateSessionException) && ((ValidateSessionException)ex).ExceptionReason == AuthenticationStatus.MaxActiveSessionsReachedLimit)
                {
                    exMessage = "Authentication failed. You have exceeded the allowed active sessions available to you. Please logout from other devices and try again";
                    IsExceededConcSessionError = true;
                }
                // Prefers the parameters resolved in the try block over the cookie.
                // RedirectToDestination gets a null status, which it treats as failure, so it
                // appends an access-denied message unless the parameters are in debug mode.
                SsoLoginParameters pt = p ?? cookieParameters;
                if (pt != null)
                {
                    return RedirectToDestination(pt.IsDebugMode, pt.ReturnUrl, null, null, pt.AuthInfo != null ? pt.AuthInfo.ProviderName : "", context, IsExceededConcSessionError);
                }
                else
                {
                    // With no parameters at all, the user is sent to the login page with the
                    // escaped generic message.
                    return SamlUtils.RedirectToLoginPage(context, "~/Login.aspx?message=" + Uri.EscapeDataString(exMessage), true);
                }
            }
        }

        /// <summary>
        /// Returns either the given parameters or a copy carrying the browser-reported timezone. On
        /// the first pass it may write a self-posting form to the response instead.
        /// </summary>
        private SsoLoginParameters DetectTimezoneOrRedirectIfNeeded(HttpContext context, SsoLoginParameters p, bool isDebugMode)
        {
            if (context.Request.Query[TimezoneDetectionFlag].ToString() == null)
            {
                // Timezone did not come - detect it and post
                bool needDetectTz = (p.TimezoneOffset == 0 || p.TimezoneName == DefaultTimezoneName);
                if (needDetectTz || isDebugMode)
                {
                    if (isDebugMode && !needDetectTz)
                        Log.LogDebug("Detect Timezone", "Timezone is passed, but for debug purposes using IdP scenario to detect timezone from the browser as the most complex one");

                    Log.LogDebug("Detect Timezone", "Timezone is most likely not specified (UTC). Issue POST-back form to detect Timezone parameters");
                    // The parameters are returned unchanged after the form is written.
                    DetectBrowserTimezone(context, p.AuthInfo?.ProviderName);
                }
            }
            else
            {   // come back from IdP - save timezone and continue
                // Values come from the posted-back form built by DetectBrowserTimezone. An offset
                // that does not parse stays 0.
                string timezoneName = (string)context.Request.Query["SaaSTimezoneName"];
                int.TryParse((string)context.Request.Query["SaaSTimezoneOffset"], out int timezoneOffset);
                // The parameters are replaced only if a name came back or the current one is
                // empty. For example, with an empty returned name and a current name of "Etc/UTC",
                // p is kept and the returned offset is discarded too.
                if (!string.IsNullOrEmpty(timezoneName) || string.IsNullOrEmpty(p.TimezoneName))
                {
                    // Every field except the timezone pair is copied from the current parameters.
                    p = new SsoLoginParameters(p.AppId, timezoneOffset, timezoneName,
                                               p.AppPath, p.SaaSLoginId, p.AuthInfo, p.ReturnUrl,
                                               p.IdpInitiatedLogin, p.SaaSRole, p.IsSessionRenewal, p.IsDebugMode);
                }

                if (isDebugMode)
                {
                    // If use IdP to fetch client logs for diagnostics during login
                    // The idea is to catch the client datetime (location) and log them within cliend log
                    // as with regular login attempt
                    string logData = (string)context.Request.Query["SaaSDiagLog"];
                    if (!string.IsNullOrEmpty(logData))
                    {
                        // Replays client-side entries from the first pass into this request's
                        // debug logger, so the diagnostics page shows the whole sequence.
                        // Enum.Parse throws on an unknown severity name, and that exception
                        // reaches ProcessAuthResponse's catch block.
                        foreach (ClientSsoLogItem item in DebugLogSerialization.DeserializeLogItems(logData))
                        {
                            Severity severity = (Severity)Enum.Parse(typeof(Severity), item.Severity);
                            Log.Log(new SsoLogEntry()
                            {
                                Severity = severity,
                                Action = item.Action,
                                Details = item.Details,
                                DetailType = item.DetailType
                            });
                        }
                    }

                    Log.LogDebug("Detect Timezone", "TimezoneName: {0}, TimezoneOffset: {1}", p.TimezoneName, p.TimezoneOffset.ToString());
                }
            }
            return p;
        }

        // SAML
        //  process received assertion, check user record, create session etc.
        private string ProcessSuccessfulAuthResponse(TResponseType authResponse, SsoLoginParameters p, HttpContext context)
        {
            // Null until known. It stays null for IdP-initiated logins, and
            // PopulateAssertionAndProvider fills it in.
            TSsoProviderInfo providerInfo = default(TSsoProviderInfo);
            if (p.AuthInfo != null)
            {
                // In the SP-initiated case the provider is taken by the name stored in the relay
                // state. The result is null if that record is missing or of another type.
                providerInfo = GetAuthProviderByName(p.AuthInfo.ProviderName);
                Log.LogDebug("Determine Auth Provider", "By name : {0}", p.AuthInfo.ProviderName);
            }
            else
            {
                Log.LogDebug("Determine Auth Provider", "Provider has not been identified yet due to the absense of the initial information. Most likely this is IdP response.");
            }

            // Pre-populate (from the response) AssertionConsumerService URL if needed for the initiated request
            TAssertion authAssertion = PopulateAssertionAndProvider(authResponse, p, ref providerInfo, context);
            // Both virtual populate methods return null by default, so a concrete handler must
            // override at least one of them to get past this check.
            if (authAssertion == null)
                throw new InvalidOperationException("Assertion should be populated to a non-null value.");
            Log.LogDebug("Extract auth assertion", "ExternalLoginId: {0}, IssuerURL: {1}",
                authAssertion.ExternalLoginId, authAssertion.IssuerUrl);
            string externalLoginId = authAssertion.ExternalLoginId;
            // Validates the response and auto-provisions if needed. It throws on any failure, so
            // the returned result always carries a provider.
            HeatUserLookupResult lookupResult = ProcessAuthAssertion(authAssertion, authResponse, providerInfo);

            // A failed status by default; if the user is not established it is kept and
            // RedirectToDestination reports access denied.
            HeatAuthStatus authStatus = new HeatAuthStatus(authenticated: false, activeRole: "", userName: "");
            if (lookupResult.UserEstablished)
            {
                Log.LogDebug("Establishing HEAT Identity", "HEAT Identity found: {0}, ExternalLogin: {1}, AuthProvider: {2}",
                    lookupResult.HeatLoginId, externalLoginId, lookupResult.Provider.Name);

                // Uses the provider name from the lookup result, which is the provider the user's
                // record is registered under when one was found.
                SsoLogin ssoLogin = new SsoLogin(externalLoginId, lookupResult.Provider.Name);

                Log.LogDebug("Creating user session", "Creating session for SaaS Login: {0}, AppId: {1}",
                    lookupResult.HeatLoginId, p.AppId);
                try
                {
                    authStatus = serverActions.AuthenticateAndCreateSession(lookupResult.HeatLoginId, ssoLogin, authAssertion.SessionIndex, p, context);
                }
                catch (ValidateSessionException ex)  //< Expected exception from authenticate and create session process
                {
                    // When the session limit is hit and the provider has ForceLogin set, every
                    // existing session of this user in the tenant is terminated and creation is
                    // retried once. An exception from the retry propagates unchanged.
                    if (ex.ExceptionReason == AuthenticationStatus.MaxActiveSessionsReachedLimit && ((TSsoProviderInfo)lookupResult.Provider).ForceLogin == true)
                    {
                        var acs = ServiceFactory.GetService<IConfigServiceAPI>();
                        if (acs == null)
                            throw new NullReferenceException("Config service not available");

                        List<string> sessionIds = acs.GetUserSessions(p.AppId, lookupResult.HeatLoginId);
                        // The local cache entry is removed only for sessions that the config
                        // service reports as terminated.
                        foreach (string sessionId in sessionIds)
                        {
                            //clean up cache first, notification won't get to this server since it is in the same notification handler as the user logging in
                            if (acs.TerminateSession(p.AppId, sessionId))
                                CleanupSessionFromCache(p.AppId, sessionId);
                        }

                        //re-authenticate after clearing sessions
                        authStatus = serverActions.AuthenticateAndCreateSession(lookupResult.HeatLoginId, ssoLogin, authAssertion.SessionIndex, p, context);
                    }
                    else
                    {
                        // Any other reason goes to ProcessAuthResponse's catch block. For the
                        // session limit, that block switches to the concurrent-session message.
                        throw ex;
                    }
                }
                catch (Exception)
                {
                    //cant do anything clearer on non validate session exceptions, just rethrow
                    throw;
                }
                Log.LogDebug("Calling CentralConfig", "AuthenticateAndCreateSession - completed.");
            }

            return RedirectToDestination(p.IsDebugMode, p.ReturnUrl, authStatus, externalLoginId, lookupResult != null ? lookupResult.Provider.Name : "", context);
        }

        /// <summary>
        /// Errors other than a thread abort are logged and swallowed, so a cache failure does not
        /// stop the remaining sessions from being terminated or the retry from running.
        /// </summary>
        private void CleanupSessionFromCache(string tenantId, string sessionId)
        {
            try
            {
                HeatCacheController.Cache.Delete(HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId).ToString());
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Cache reset notification to clear terminated session failed.", ex.Message);
            }
        }

        /// <summary>
        /// Default handling for a missing response: redirect to the return URL, or to the login
        /// page, with a fixed message. Subclasses may override it.
        /// </summary>
        protected virtual string ProcessEmptyAuthResponse(ISsoAuthResponse authResponse, SsoLoginParameters p, HttpContext context)
        {
            return RedirectOnBlankResponse(p.ReturnUrl, context, "No authentication response found.");
        }

        #endregion // External authentication interface implementation

        #region Main processing

        /// <summary>
        /// When providerInfo is null (IdP-initiated), the provider is chosen from the issuer URL of
        /// the pre-populated assertion, and the caller's variable is updated through ref. It can
        /// still be null when passed to PopulateAuthAssertion.
        /// </summary>
        private TAssertion PopulateAssertionAndProvider(TResponseType authResponse, SsoLoginParameters p, ref TSsoProviderInfo providerInfo, HttpContext context)
        {
            TAssertion preAssertion = PrePopulateAuthAssertion(authResponse, providerInfo);
            string issuerUrl = preAssertion?.IssuerUrl;
            if (providerInfo == null)
            { // IdP-initiated
                Log.LogDebug("Determine Auth Provider", "Try to identify provider by '{0}' URL or return provider record if it is the only one of that type defined.", issuerUrl);
                providerInfo = GetAuthProviderByUrlOrUnique(TenantId, issuerUrl);
                if (providerInfo != null)
                {
                    Log.LogDebug("Determine Auth Provider", "Selected '{0}' provider", providerInfo.Name);
                }
                else
                {
                    Log.LogDebug("Determine Auth Provider", "Provider is not identified, Auto-Provisioning will not be available");
                }
            }
            return PopulateAuthAssertion(authResponse, preAssertion, providerInfo, p, context);
        }

        // Authorize user - first check the user DB, if user does not exist -- then try AP
        private HeatUserLookupResult ProcessAuthAssertion(TAssertion assertion, TResponseType authResponse, TSsoProviderInfo providerInfo)
        {
            string samlLoginId = assertion.ExternalLoginId;
            // The lookup runs before validation because validation uses the lookup's provider,
            // which may have been switched to the user's registered provider.
            HeatUserLookupResult lookupResult = LookupHeatUser(samlLoginId, providerInfo);
            // Validate response - checking if signed and valid. Do not check audience here (per spec). AppId will be checked later as part of profile search
            if (!ValidateResponse(authResponse, assertion, (TSsoProviderInfo)lookupResult.Provider))
            {
                Log.LogDebug("Response validation", "Validation failed.");
                throw new InvalidOperationException("Response verification failed.");
            }

            Log.LogDebug("Response validation", "Succeeded");
            if (!lookupResult.UserEstablished)
            { // Try auto-provisioning if needed

                Log.LogDebug("Auto-provisioning", "Looking for auto-provisioning info");
                // Uses the provider resolved before the lookup, not lookupResult.Provider.
                AutoProvisioningInfo provInfo = GetAutoProvisioningInfo(assertion, providerInfo);

                if (provInfo == null)
                {
                    string msg = "No attributes required for provisioning are specified (Email, First Name, Last Name)";
                    Log.LogDebug("Auto - Provisioning", msg);
                    throw new InvalidOperationException(msg);
                }

                Log.LogDebug("Establishing HEAT Identity", "User is not found, try to use Auto-Provisioning for LoginID: {0},\r\n Email: {1},\r\n First Name: {2},\r\n Last Name: {3}",
                    samlLoginId, provInfo.Email, provInfo.FirstName, provInfo.LastName);
                // The provisioning result replaces the lookup result and decides whether a session
                // is created.
                lookupResult = serverActions.AutoProvisionUser(TenantId, samlLoginId, provInfo, providerInfo, Log);
                Log.LogDebug("Calling CentralConfig", "AutoProvisionUser - completed.");
            }
            return lookupResult;
        }

        private HeatUserLookupResult LookupHeatUser(string externalLoginId, TSsoProviderInfo providerInfo)
        {
            // Searches by the known provider's type, or by the handler's own ProviderType when no
            // provider has been resolved yet.
            HeatUserRecordResult hdr = FindHeatUserRecord(externalLoginId, (providerInfo != null ? providerInfo.ProviderType : ProviderType));

            string heatLoginId = null;
            if (hdr != null)
            {
                // If the user's record names a different provider than the one resolved so far,
                // the record wins. The names are compared with ordinal, case-sensitive equality.
                if (providerInfo == null ||
                    !string.Equals(providerInfo.Name, hdr.AuthProviderName))
                {
                    // Becomes null if that record is missing or of another type, which leads to
                    // the exception below.
                    providerInfo = GetAuthProviderByName(hdr.AuthProviderName);
                    Log.LogDebug("Determine Auth Provider", "From user record: {0}", hdr.AuthProviderName);
                }
                heatLoginId = hdr.HeatLoginId;
                Log.LogDebug("Establishing HEAT Identity", "HEAT user exists for external login: {0}.", externalLoginId);
            }
            else
            {
                Log.LogDebug("Establishing HEAT Identity", "User not found for external login {0}. Try to use auto-provisioning", externalLoginId);
            }

            // A provider is still required when no user was found, because auto-provisioning needs
            // one.
            if (providerInfo == null)
                throw new InvalidOperationException("Failed to determine authentication provider.");

            return new HeatUserLookupResult()
            {
                HeatLoginId = heatLoginId,
                Provider = providerInfo
            };
        }

        private HeatUserRecordResult FindHeatUserRecord(string externalLoginId, ExternalAuthenticationType providerType)
        {
            Log.LogDebug("Calling CentralConfig", "GetSaaSLoginFromExternalLogin...");
            var logins = serverActions.GetSaaSLoginFromExternalLogin(TenantId, externalLoginId, providerType);
            Log.LogDebug("Calling CentralConfig", "GetSaaSLoginFromExternalLogin - completed.");

            // A null or empty Key means no local login is linked to this external login.
            if (!string.IsNullOrEmpty(logins.Key))
            {
                return new HeatUserRecordResult()
                {
                    HeatLoginId = logins.Key,
                    AuthProviderName = logins.Value.ProviderName,
                };
            }
            return null;
        }

        #endregion // Main processing

        #region Tenant provider configuration interface

        /// <summary>
        /// The log flag is turned off while scanning candidates, so type mismatches during the scan
        /// are not reported one by one.
        /// </summary>
        private TSsoProviderInfo GetAuthProviderByName(string providerName, bool log = true)
        {
            Log.LogDebug("Calling CentralConfig", "GetAuthProviderByName...");
            var provInfo = serverActions.GetAuthProviderByName(TenantId, providerName);
            Log.LogDebug("Calling CentralConfig", "GetAuthProviderByName - completed.");
            var result = provInfo as TSsoProviderInfo;
            if (result == null && log)
                Log.LogDebug("Get Auth Provider By Name", "Auth Provider for '{0}' has incorrect type (other than '{1}') or is not defined.", 
                    providerName, typeof(TSsoProviderInfo).Name);
            return result;
        }

        /// <summary>
        /// Picks the first identity-initiated provider, in the order the service returns them,
        /// whose URL host overlaps the issuer host. Failing that, it uses the only provider of the
        /// right type, and otherwise returns null.
        /// </summary>
        private TSsoProviderInfo GetAuthProviderByUrlOrUnique(string tenantId, string issuerUrl)
        {
            // Also try to select IdP by URL (issuerUrl)

            Log.LogDebug("Calling CentralConfig", "GetIdentityInitiatedProviderNames...");
            string[] identityInitiatedProviders = serverActions.GetIdentityInitiatedProviderNames(tenantId);
            Log.LogDebug("Calling CentralConfig", "GetIdentityInitiatedProviderNames - completed.");
            List<TSsoProviderInfo> candidates = new List<TSsoProviderInfo>();
            // A value without a scheme is not an absolute URI, so it is retried with an https
            // prefix to extract a bare host name. If both attempts fail, host matching is skipped.
            Uri.TryCreate(issuerUrl, UriKind.Absolute, out Uri issuerUrlTyped);
            if (issuerUrlTyped == null)
            {
                Uri.TryCreate("https://" + issuerUrl, UriKind.Absolute, out issuerUrlTyped);
            }
            string issuerHost = null;
            if (issuerUrlTyped != null)
            {
                issuerHost = issuerUrlTyped.Host;
            }

            foreach (string provName in identityInitiatedProviders)
            {
                var idpInfo = GetAuthProviderByName(provName, log: false);
                if (idpInfo != null)
                {
                    // Providers whose URL is not absolute, or any provider when the issuer host is
                    // unknown, skip host matching but still count as candidates.
                    if (!string.IsNullOrEmpty(issuerHost) && Uri.TryCreate(idpInfo.Url, UriKind.Absolute, out Uri ssoProviderUrl))
                    {
                        // Containment is checked both ways and ignores case. For example, issuer
                        // host "a.b.c" matches provider host "b.c", and the reverse holds as well.
                        if (ssoProviderUrl.Host != null && (ssoProviderUrl.Host.IndexOf(issuerHost, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            issuerHost.IndexOf(ssoProviderUrl.Host, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            Log.LogDebug("Determine Auth Provider", "Auth Provider is chosen by host {0} from {1} and {2}", issuerUrlTyped.Host, issuerUrlTyped.Host, ssoProviderUrl.Host);
                            return idpInfo;
                        }
                    }
                    candidates.Add(idpInfo);
                }
            }

            Log.LogDebug("Determine Auth Provider", "Provider is not identified by IssuerURL ({0}), try to find a unique one of type.", issuerUrl);
            // Exactly one provider of the right type is used even without a URL match. Zero or
            // several give null, and LookupHeatUser then throws unless the user's record names a
            // provider.
            if (candidates.Count == 1)
            {
                // Only one provider configured - going to try it
                TSsoProviderInfo provInfo = candidates[0];
                Log.LogDebug("Determine Auth Provider", "Found unique {0} provider: {1}", provInfo.ProviderType.ToString(), provInfo.Name);
                return provInfo;
            }
            Log.LogDebug("Determine Auth Provider", "Returned zero or multiple providers of {0} type. Unable to select auth provider.", typeof(TSsoProviderInfo).Name);

            return default;
        }

        #endregion // Tenant provider configuration interface

        #region Virtual methods

        // Can be overriden per-provider
        protected virtual TAssertion PrePopulateAuthAssertion(TResponseType authResponse, TSsoProviderInfo providerInfo)
        {
            // The base version yields a null assertion, so the issuer URL is null and
            // IdP-initiated selection can only use the single-provider rule.
            return default;
        }

        protected virtual TAssertion PopulateAuthAssertion(TResponseType authResponse, TAssertion prePopulatedAssertion, TSsoProviderInfo providerInfo, SsoLoginParameters pt, HttpContext context)
        {
            // The base version returns the pre-populated assertion unchanged.
            return prePopulatedAssertion;
        }

        #endregion // Virtual methods

        #region Helper methods

        protected string RedirectOnBlankResponse(string returnUrl, HttpContext context, string standardErrorMessage)
        {
            string url = returnUrl;
            // An empty return URL falls back to the absolute login page address.
            if (string.IsNullOrEmpty(url))
                url = UrlResolver.ResolveServerUrl(context.Request, "~/Login.aspx");

            string message = null;
            if (!string.IsNullOrEmpty(standardErrorMessage))
            {
                Log.LogDebug("Initial request processing", standardErrorMessage);
                // The separator depends on whether the URL already has a query. For example,
                // "Login.aspx?a=1" gets "&message=..." and "Login.aspx" gets "?message=...".
                message = ((url.Contains("?") ? "&" : "?") + "message=" + standardErrorMessage);
            }

            return SamlUtils.RedirectToLoginPage(context, url + message, true);
        }

        // Initialize the common login data
        private SsoLoginParameters InitailzeSsoLoginParameters(string relayState, HttpContext context)
        {
            // Null means the cookie was missing or did not match the relay state; both cases are
            // handled as IdP-initiated.
            SsoLoginParameters sloWorkInfo = SamlUtils.GetRelayStateCookie(context, relayState, Log);
            if (sloWorkInfo == null)
            { // IdP-initiated
                Log.LogDebug("Initial request processing", "IdP-initiated - no relay state passed.");
                // The https scheme is chosen only when the port is explicitly 443, and the port
                // itself is not put into the URI.
                Uri requestUrl = new Uri((context.Request.Host.Port == 443 ? "https://" : "http://") + context.Request.Host.Host);
                string appId = serverActions.GetTenantIdByUrl(requestUrl);
                Log.LogDebug("Calling CentralConfig", "GetTenantIdByUrl - completed.");
                // URLs should end with '/'
                var appPath = UrlResolver.ResolveUrl(context.Request, "~/");
                // For example, an app path of "/app" becomes "/app/", so the login URL below is
                // "/app/Login.aspx".
                if (!appPath.EndsWith("/"))
                {
                    appPath += "/";
                }
                string loginUrl = appPath + "Login.aspx";
                string saasLoginId = null;
                string saasRole = null;
                // Offset 0 together with DefaultTimezoneName makes
                // DetectTimezoneOrRedirectIfNeeded ask the browser for the timezone on
                // IdP-initiated logins.
                int timezoneOffset = 0;
                string timezoneName = DefaultTimezoneName;
                SsoLogin authInfo = null;

                // A relay state without a matching cookie is logged as a mismatch but still
                // continues as IdP-initiated.
                if (relayState != null)
                {
                    Log.TenantId = appId;
                    Log.LogDebug("Initial request processing", "RelayState mismatch. Failed to retrieve cookie for the Relay state. Trying to log-in to {0} as IdP-initiated.", appId);
                }
                // Try as IdP-initiated
                sloWorkInfo = new SsoLoginParameters(appId, timezoneOffset, timezoneName, appPath,
                    saasLoginId, authInfo, loginUrl, true, saasRole, false, false);
            }

            return sloWorkInfo;
        }

        /// <summary>
        /// Writes a form that posts back to the client's request URL. It carries browser-computed
        /// timezone values, the current request's form fields, the detection flag and, in debug
        /// mode, the collected log.
        /// </summary>
        private void DetectBrowserTimezone(HttpContext context, string providerName)
        {
            // Create collected request form
            var request = context.Request;
            // 1. AppendPath of the SaaS clicent URI by default ('~' is mapped with virtual path in this overload).
            var form = new HttpPostForm(UrlResolver.GetClientRequestUrl(request).ToString());
            form.MultipartEncode = true;
            // Loads the jstz script from the application root; the SaaSTimezoneName expression
            // below depends on it.
            form.HeaderScript = string.Format("<script type='text/javascript' src='{0}lib/jstz.min.js'></script>", UrlResolver.ResolveUrl(context.Request, "~/"));
            // 2. Compose JS calls for SAMLUtils  JS Lib
            form.AddJsValue("SaaSTimezoneOffset", "(new Date()).getTimezoneOffset()");
            // The offset comes from the browser's getTimezoneOffset, in minutes. When jstz cannot
            // determine a zone, the name falls back to DefaultTimezoneName.
            form.AddJsValue("SaaSTimezoneName", $"(jstz.determine() || {{ name: '{DefaultTimezoneName}' }}).name()");
            // 3. Append original request params
            foreach (string inputKey in request.Form.Keys)
            {
                // Copies every field of the current form, so the postback carries the same fields
                // as the first request plus the additions below.
                form.AddValue(inputKey, (string)request.Form[inputKey], true);
            }
            // Marks the postback as the return pass for DetectTimezoneOrRedirectIfNeeded.
            form.AddValue(TimezoneDetectionFlag, true.ToString(), true);

            if (!string.IsNullOrEmpty(providerName))
            {
                // Debug entries are added only when a provider name is known; on return they are
                // replayed into the new logger.
                if(Log.InnerLogger is DebugErrorLogImpl logger)
                {
                    string logData = DebugLogSerialization.SerializeLoggedItems(logger.GetLoggedItems());
                    form.AddValue("SaaSDiagLog", logData, true);
                }
            }

            form.Write(context, true);
        }

        /// <summary>
        /// A null or unauthenticated status counts as failure, and an error message is then
        /// appended to the destination URL.
        /// </summary>
        private string RedirectToDestination(bool isDebug, string loginUrl, HeatAuthStatus authStatus, string externalLoginId, string ssoProviderName, HttpContext context, bool IsExceededConcSessionError = false)
        {
            string exMessage = null;
            // Check validity of the created session
            if (authStatus == null || !authStatus.Authenticated)
            {
                if (!string.IsNullOrEmpty(externalLoginId))
                    Log.LogError(null, "Authentication failed.", "No SAML profile found for '{0}'.", externalLoginId);
                else
                    Log.LogError(null, "Authentication failed.", "Unexpected error");

                // Messages go through localization; the concurrent-session variant replaces the
                // generic one when the flag is set.
                exMessage = S._S("Access denied");
                if (IsExceededConcSessionError == true)
                {
                    Log.LogError(null, "Authentication failed.", "Concurrent Session Limit Exceeded");
                    exMessage = S._S("Access denied. You have exceeded the allowed active sessions available to you. Please logout from other devices and try again");
                }
            }
            else
            {
                Log.LogDebug("Authentication", "Authenticated succeeded for SaaS identity: {0}.", authStatus != null ? authStatus.UserName : "");
                if (!string.IsNullOrEmpty(authStatus.ActiveRole))
                {
                    Log.LogDebug("Authentication", "Assigned role: {0}", authStatus.ActiveRole);
                }
            }

            // The separator is computed from the URL before the message is appended.
            char sep = loginUrl.Contains("?") ? '&' : '?';

            if (exMessage != null)
            {
                loginUrl = loginUrl + sep + "message=" + Uri.EscapeDataString(exMessage);
            }

            // In debug mode the user always goes to the diagnostics page, whatever the outcome,
            // and the computed URL with its message is not used.
            if (isDebug)
            { // redirect to diagnostics
                return RedirectToDiagnosticsPage(ssoProviderName, context);
            }
            else
            {  // regular redirect to destination
                // The role selection page is inserted only when a status exists, its ActiveRole is
                // null and the URL contains "selfservice" in any case. For example,
                // ".../SelfService/..." is wrapped as "Account/SelectRole?returnUrl=<escaped
                // original>".
                if (authStatus != null && authStatus.ActiveRole == null && loginUrl.ToLower().Contains("selfservice")) // redirect only for selfservice login url
                {
                    loginUrl = UrlResolver.ResolveUrl(context.Request, "~/") + "Account/SelectRole?returnUrl=" + Uri.EscapeDataString(loginUrl);
                }
                Log.LogDebug("Redirecting to destination", "Redirecting to: {0}", loginUrl);
                return SamlUtils.RedirectToLoginPage(context, loginUrl, false); // No redirect to Login page - directly to the destination
            }
        }

        /// <summary>
        /// Posts the debug log to the diagnostics page with the provider name in the query, and
        /// returns a JSON array of that URL and the serialized log.
        /// </summary>
        private string RedirectToDiagnosticsPage(string providerName, HttpContext context)
        {
            var serializedLogItems = System.Text.Json.JsonSerializer.Serialize((Log.InnerLogger as DebugErrorLogImpl).GetLoggedItems());
            string url = string.Format("{0}?ProviderName={1}", UrlResolver.ResolveServerUrl(context.Request, "~/handlers/Sso/Diagnostics/SsoProviderLog.aspx"), HttpUtility.UrlEncode(providerName));
            Log.LogDebug("Redirecting to diagnostics page", "Redirecting to: {0}", url);
            var form = new HttpPostForm(url, true);
            // The serialized log passes through StripClientSecretFromParamString before it is
            // placed in the form.
            form.AddValue("ctl00$Content$logData", serializedLogItems.StripClientSecretFromParamString(), true);
            form.AddValue("ctl00$Content$isResponseMode", true.ToString(), true);
            form.Write(context, true);
            return JsonSerializer.Serialize(new string[] { url, serializedLogItems });
        }

        #endregion // Helper methods
    }
}
