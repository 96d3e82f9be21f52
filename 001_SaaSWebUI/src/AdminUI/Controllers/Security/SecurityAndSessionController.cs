/*
 * Gathers one tenant's security and session settings from several sources into a single
 * SecurityAndSessionSettings object. These sources are the account-locking and concurrent-session
 * configurations, the password policy, the external-authentication priority, the session timeout,
 * logout-on-expiry and the framing flag. The class is static and keeps no state, so every call
 * reads each source again. It also fills in the display name of the API key that the locking
 * configuration references.
 */
using System;
using System.Linq;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.Password;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.AdminUI.Controllers.Security
{
    public static class SecurityAndSessionController
    {
        public static SecurityAndSessionSettings GetSecurityAndSessionSettings(ISessionContext sessionContext)
        {
            // Checked first because every later read depends on the session's application ID.
            if (sessionContext == null)
                throw new ArgumentNullException(nameof(sessionContext));
            
            var applicationId = sessionContext.ApplicationID();
            var configFactory = ServiceFactory.GetService<IConfigServiceAPI>();
            var accountLockingProvider = new AccountLockingProvider(configFactory, sessionContext.ApplicationID());

            // Only Configuration is read from this wrapper. It is also the object that the API key
            // display name is written into below.
            var lockingCachedData = new AccountLockingTenantData
            {
                Configuration = AccountLockingController.GetAccountLockingConfiguration(applicationId, accountLockingProvider)
            };

            var concurrentSessionProvider = new ConcurrentSessionProvider(configFactory, sessionContext.ApplicationID());

            var concurrentSessionConfiguration = ConcurrentSessionController.GetConcurrentSessionConfiguration(applicationId, concurrentSessionProvider);
            var passwordPolicy = PasswordPolicy.ReadFromDB(sessionContext);
            // Read here and inverted when the result is built. A true priority for external
            // authentication means internal login does not come first.
            var internalLoginFirst = configFactory.GetTenantExternalAuthenticationPriority(applicationId);
            var sessionTimeout = configFactory.GetTenantTimeout(applicationId);
            var logoutonsessionexpiry = AccountLockingController.LogoutOnSessionExpiry(sessionContext);
            var enableFraming = SecurityAdministration.GetFramingConfiguration(applicationId, ODB.GetConnectionParams(sessionContext));

            // Each key entry is a string array whose element 0 is the ID and element 1 is the
            // display name. SingleOrDefault throws if two keys share the ID. The Length check
            // guards a key that has no name element.
            if (!string.IsNullOrEmpty(lockingCachedData.Configuration.APIKeyId))
            {
                var apikey = DataLayer.Security.APIKeys.APIKeysManagement
                    .GetAPIKeysByGroup(sessionContext)
                    .Where(i => i[0] == lockingCachedData.Configuration.APIKeyId)
                    .SingleOrDefault();
                if (apikey != null && apikey.Length >= 2)
                {
                    lockingCachedData.Configuration.APIKeyDisplayName = apikey[1];
                }
            }

            return new SecurityAndSessionSettings
            {
                AccountLockingConfiguration = lockingCachedData.Configuration,
                PasswordPolicySettings = passwordPolicy,
                InternallLoginFirst = !internalLoginFirst,
                TenantSessionTimeout = sessionTimeout,
                LogoutOnSessionExpiry = logoutonsessionexpiry,
                EnableFraming = enableFraming,
                ConcurrentSessionConfiguration = concurrentSessionConfiguration
            };
        }
    }

    /// <summary>
    /// Plain data holder that carries the combined settings back to the caller.
    /// </summary>
    public class SecurityAndSessionSettings
    {
        public AccountLockingConfiguration AccountLockingConfiguration { get; set; }
        public PasswordPolicy PasswordPolicySettings { get; set; }
        public bool InternallLoginFirst { get; set; }
        public int TenantSessionTimeout { get; set; }
        public bool LogoutOnSessionExpiry { get; set; }
        public bool EnableFraming { get; set; }
        public ConcurrentSessionConfiguration ConcurrentSessionConfiguration { get; set; }
    }
}
