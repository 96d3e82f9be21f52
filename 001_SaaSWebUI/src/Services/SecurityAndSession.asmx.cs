/*
 * Admin script service for tenant security and session settings: account locking, concurrent
 * sessions, the API key list, login priority, password policy, tenant timeout and framing. Every
 * method starts with SessionAssert, and all except GetPasswordPolicy also call AdminRightsAssert.
 * Some writes go through a controller together with a change-log state that ChangeLogHelper works
 * out for the system settings table. Others write to the config service obtained from
 * ServiceFactory and then trace a security event. Login priority, password policy and tenant
 * timeout also call MetaDataChangeAssert when the matching read-only flag is set.
 */
namespace SaaS.WebUI.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Web.Script.Serialization;
    using System.Web.Script.Services;
    using DataLayer;
    using DataLayer.Security;
    using DataLayer.Security.APIKeys;
    using SaaS.WebUI.AdminUI.Controllers.Security;
    using ServiceManager.Service.Common;
    using CentralConfig.Contract;
    using System.Security.Claims;
    using DataLayer.Security.SecurityHistory;

    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class SecurityAndSession : AdminUiWebService
    {
        public SecurityAndSession() : base() { }

        public SecurityAndSession(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod]
        public SecurityAndSessionSettings GetSecurityAndSessionSettings()
        {
            SessionAssert();
            AdminRightsAssert();

            return SecurityAndSessionController.GetSecurityAndSessionSettings(SessionContext);
        }

        [WebMethod]
        public void SetAccountLockingConfiguration(AccountLockingConfiguration settings)
        {
            SessionAssert();
            AdminRightsAssert();

            // The change-log state is worked out before the controller writes, so the controller
            // knows whether to record this change for the system settings table.
            var changeLogState = WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, tableReference: "Frs_system_settings#");
            AccountLockingController.SetAccountLockingConfiguration(SessionContext, changeLogState, settings);            
        }

        [WebMethod]
        public List<string[]> GetAPIKeys()
        {
            SessionAssert();
            AdminRightsAssert();

 
            List<string[]> apiKeySettings = new List<string[]>();
            apiKeySettings.Add(new string[] { string.Empty, S._S("not set") }); // added to the list separately as the key will be null.
            // Only the first two elements of each returned row are kept, so each entry has the
            // same two-element shape as the "not set" row above.
            apiKeySettings.AddRange(APIKeysManagement.GetAPIKeysByGroup(SessionContext).Select(i => new string[] { i[0], i[1] }).ToList());
            return apiKeySettings;
        }

        [WebMethod]
        public void SetConcurrentSessionConfiguration(ConcurrentSessionConfiguration settings)
        {
            SessionAssert();
            AdminRightsAssert();

            var changeLogState = WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, tableReference: "Frs_system_settings#");
            ConcurrentSessionController.SetConcurrentSessionConfiguration(SessionContext, changeLogState, settings);
        }

        [WebMethod]
        public bool GetLoginPriority()
        {
            SessionAssert();
            AdminRightsAssert();
            var cfg = ServiceFactory.GetService<IConfigServiceAPI>();
            // The config service stores whether external authentication comes first, and this
            // returns the negation. For example, a stored true comes back as false, which means
            // internal login is not first.
            return !cfg.GetTenantExternalAuthenticationPriority(SessionContext.ApplicationID());
        }

        [WebMethod]
        public void SaveLoginPriority(bool intenalLoginFirst)
        {
            SessionAssert();
            AdminRightsAssert();
            // MetaDataChangeAssert is required only while the read-only flag for security settings
            // is on. Otherwise admin rights are enough.
            if (ReadOnlySettings.disableSecuritySettingsInROMode)
            {
                MetaDataChangeAssert();
            }

            // This is the inverse of GetLoginPriority: true for internal login first is stored as
            // false for external priority.
            bool externalLogin = !intenalLoginFirst;

            var cfg = ServiceFactory.GetService<IConfigServiceAPI>();
            cfg.SetTenantExternalAuthenticationPriority(SessionContext.ApplicationID(), externalLogin);
            // The setting is already written to the config service before this audit event is
            // built. If tracing throws, the change stays in place.
            using (Connection conn = new Connection(SessionContext))
            {
                using (var securityEvent = new AuthorizedSecurityEvent(conn, SecurityEventType.SecurityAdministration))
                {
                    securityEvent.Message = string.Format(S._S("Login priority has been changed to {0}."), externalLogin ? S._S("External first") : S._S("Internal first"));

                    SecurityTrace.Instance.TraceEvent(securityEvent);
                }
            }
        }

        [WebMethod]
        public DataLayer.Security.Password.PasswordPolicy GetPasswordPolicy()
        {
            SessionAssert(500);
            // Only the session is asserted here, not admin rights.
            return DataLayer.Security.Password.PasswordPolicy.ReadFromDB(SessionContext);
        }

        [WebMethod]
        public void SavePasswordPolicy(DataLayer.Security.Password.PasswordPolicy policy)
        {
            SessionAssert(500);
            AdminRightsAssert();
            if (ReadOnlySettings.disableSecuritySettingsInROMode)
            {
                MetaDataChangeAssert();
            }

            // There are two change-log states. The first is keyed on the policy's internal
            // complexity type for the complexity table, and the second is for the tenant password
            // policy table. Both are handed to SaveToDB.
            var changeLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, "update", policy.internalPasswordComplexityType.ToString(), "Frs_def_password_complexities#");
            var changeLogState1 = MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, "update", "", "Frs_TenantPassWdPolicyConfig#");
            // The transaction id is stored in the session context before SaveToDB runs, so it is
            // already present while the save does its work.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            policy.SaveToDB(SessionContext, changeLogState, changeLogState1);

        }

        [WebMethod]
        public IEnumerable<string[]> GetPasswordComplexityTypes()
        {
            SessionAssert(500);
            AdminRightsAssert();

            return DataLayer.Security.Password.PasswordPolicy.GetPasswordComplexityTypes(SessionContext);
        }

        [WebMethod]
        public int GetTenantTimeout()
        {
            SessionAssert(500);
            AdminRightsAssert();
            var cfg = ServiceFactory.GetService<IConfigServiceAPI>();
            return cfg.GetTenantTimeout(SessionContext.ApplicationID());
        }

        [WebMethod]
        public void SetTenantTimeout(int newTimeout, bool logoutOnSessionExpiry)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // This checks the read-only flag for system settings, not the flag for security
            // settings that the other write methods use.
            if (ReadOnlySettings.disableSystemSettingsInROMode)
            {
                MetaDataChangeAssert();
            }

            var cfg = ServiceFactory.GetService<IConfigServiceAPI>();
            cfg.SetTenantTimeout(SessionContext.ApplicationID(), newTimeout);
            using (Connection conn = new Connection(SessionContext))
            {
                using (var securityEvent = new AuthorizedSecurityEvent(conn, SecurityEventType.SecurityAdministration))
                {
                    securityEvent.Message = string.Format(S._S("Tenant timeout has been set to {0}."), newTimeout);

                    SecurityTrace.Instance.TraceEvent(securityEvent);
                }
            }
            // After the config service is updated and the event is traced, the new timeout and the
            // logout-on-expiry choice are also passed to AccountLockingController.
            DataLayer.Security.AccountLockingController.SetSessionTimeout(newTimeout, SessionContext, logoutOnSessionExpiry);
            string tenantConfigCacheKey = SecurityController.GetTenantCofigCacheKey(SessionContext.ApplicationID());
            // The cached tenant configuration entry is deleted so that later reads through the
            // cache don't return the old timeout.
            HEAT.Cache.HeatCacheController.Cache.Delete(new List<string> { tenantConfigCacheKey });
        }

        [WebMethod]
        public void SetFramingConfiguration(bool enableFraming)
        {
            SessionAssert(500);
            AdminRightsAssert();

            // Framing follows the same pattern as the other settings writes: a change-log state
            // for the system settings table, then the write through SecurityAdministration.
            var changeLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, tableReference: "Frs_system_settings#");
            SecurityAdministration.SetFramingConfiguration(SessionContext, changeLogState, enableFraming);
        }

    }

    /// <summary>
    /// Simple holder pairing an API key id with its display name.
    /// </summary>
    public class APIKeyInfo
    {
        public string APIKeyId { get; set; }
        public string APIKeyDisplayName { get; set; }
    }
}
