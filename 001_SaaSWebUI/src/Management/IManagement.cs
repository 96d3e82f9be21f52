/*
 * Declares the back end that ManagementInstance forwards every call to. It lists tenant ids and
 * display names, gives each tenant's configuration and SMTP settings, and opens sessions in
 * several ways: password, domain, anonymous, by user id, API, API key and biometric token. Each of
 * these returns a SessionInfo. Later calls find an existing session again by its key string,
 * either through ValidateSession or GetUnsafeSession. It also covers external single sign-on
 * logins and per-tenant self-registration.
 */
using System.Collections.Generic;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using HEAT.Legacy.Authentication.Sso;

namespace SaaS.WebUI.Management
{
    public interface IManagement
    {
        SmtpConfigStorage SmtpConfigStorage { get; }

        List<string> GetAllApplicationIds();

        List<NameDisplayPair> GetAllApplicationNames();

        List<NameDisplayPair> GetAllApplicationNamesWithSelfRegistration();

        TenantConfig GetConfiguration(string sId);

        /// <summary>
        /// Besides the session, the out value carries the single sign-on login that matched, which
        /// ManagementInstance hands straight back to its caller.
        /// </summary>
        SessionInfo AuthenticateUser(string appId, string userName, string password, out SsoLogin ssoAuthInfo);

        SessionInfo AuthenticateDomainUser(string appId, string userName);

        SessionInfo AuthenticateAnonymousUser(TenantConfig tenantConfig);

        SessionInfo AuthenticateUserById(string appId, string userName, bool checkDbVersion, ISessionContext context);

        SessionInfo AuthenticateAPI(string appId, bool checkDbVersion);

        SessionInfo AuthenticateAPIKey(string key, string tenant, string loginId, string role);

        SessionInfo AuthenticateAPIKey(string key);

        SessionInfo AuthenticateBioMetricUser(string appId, string deviceId, string userName, string bioMetricToken, out SsoLogin ssoAuthInfo);

        string GetLoginId(string deviceId, string tenantId);

        SessionInfo GetUnsafeSession(string sessionKeyString, bool allowExpired);

        /// <summary>
        /// ManagementInstance calls this with prolongateSession true and expectedUser null unless
        /// the caller gives them.
        /// </summary>
        SessionInfo ValidateSession(string sessionKeyStr, bool prolongateSession, string expectedUser);

        string GetSurveyURL();

        SsoLogin[] GetUserExternalLogins(string appId, string userName, ExternalAuthenticationType providerType);

        KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName);

        bool IsSelfRegistrationEnabled(string tenantId);

        string GetAnonymousInfo(string tenantId);
    }
}
