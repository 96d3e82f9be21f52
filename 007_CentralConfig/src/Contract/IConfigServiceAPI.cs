/*
 * Declares the single contract through which callers reach central configuration: tenant lookup
 * and settings, staging, authentication and sessions, encryption and signing, features, modules
 * and licences, OpenID Connect clients and tokens, and farm and integration settings. Results
 * travel as the serializable contract classes, mostly as arrays, so any implementation must return
 * those shapes. Many writes take the same caller context of tenant id, login id, role, session id
 * and build version ahead of the value being written. Some methods key a tenant by record id and
 * others by tenant id, and the two are separate strings, as TenantConfig shows.
 */
using System.Collections.Generic;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.SecurityHistory;
using HEAT.Legacy.Authentication.Sso;
using LicenseServerCommon.DTO;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;

namespace CentralConfig.Contract
{
	public interface IConfigServiceAPI
	{
		#region Tenants

		/// <summary>
		/// Returns full TenantConfig objects; GetActiveTenantDisplayNames and
		/// GetActiveTenantDbConnections below return lighter pairs carrying only names or
		/// connection strings.
		/// </summary>
		TenantConfig[] GetActiveTenants();

		TenantConfig GetActiveTenantById(string tenantId);

		TenantConfig[] GetActiveTenantsWithSelfRegistration();

		TenantDisplayName[] GetActiveTenantDisplayNames();

		TenantDbConnection[] GetActiveTenantDbConnections();

		/// <summary>
		/// TenantSetting embeds the TenantRecord that GetTenantRecord returns alone, adding
		/// creation time, seat counts, licensed devices and session timeout.
		/// </summary>
		TenantSetting GetTenant(string tenantId);

		TenantRecord GetTenantRecord(string tenantId);

		string GetAnonymousInfo(string tenantId);

		bool GetTenantSelfRegistration(string tenantId);

		/// <summary>
		/// The five strings before the value form the caller context shared by the other writes
		/// here; enabled is the new self-registration state.
		/// </summary>
		void SetTenantSelfRegistration(string tenantId, string loginId, string role, string sessionId, string buildVersion, bool enabled);

		void SetTenantStatus(string tenantId, string loginId, string role, string sessionId, string buildVersion, string status);

		void SetTenantDisplayName(string tenantId, string loginId, string role, string sessionId, string buildVersion, string displayName);

		TenantContact GetTenantContact(string tenantId);

		void SaveTenantContact(string tenantId, string loginId, string role, string sessionId, string buildVersion, TenantContact contact);

		/// <summary>
		/// Takes only the tenant id and path, without the caller context the neighbouring setters
		/// take.
		/// </summary>
		void UpdateTenantAttachmentPath(string tenantId, string attachmentPath);

		/// <summary>
		/// Keyed by tenant record id, not tenant id, like AcceptEulaForTenant and
		/// InsertTenantModule.
		/// </summary>
		void UpdateTenantRemoteControlData(string tenantRecordId, TenantRemoteControlData data);

		void SetMetaRevision(string tenantId, int metaRevision);

		string ActiveTenantBackupLocation(string tenantId);

		void ProvisionTenant(string tenantId, bool overrideExistingReports);

		void DeProvisionTenant(string tenantId);

		/// <summary>
		/// Shares the override flag with ProvisionTenant and adds an array of report names.
		/// </summary>
		void ProvisionTenantReports(string tenantId, bool overrideExistingReports, string[] reportNames);

		void PatchLog(string tenantId, PatchLog[] logItems);

		TenantCulture[] GetTenantCultures(string tenantId);

		string[] GetListOfHiddenRoles(string tenantId);

		string GetActiveEula(string language);

		void AcceptEulaForTenant(string tenantRecordId, string loginId);

		#endregion

		#region Staging

		string StagingTenantApplicationId(string tenantId);

		/// <summary>
		/// Looks up by database name rather than by tenant id.
		/// </summary>
		string StagingTenantId(string databaseName);

		void SetStagingInstanceColumnsInTenantRecord(string tenantId, string loginId, string role, string sessionId, string buildVersion);

		void ClearStagingInstanceColumnsInTenantRecord(string tenantId, string loginId, string role, string sessionId, string buildVersion);

		void SetStagingIsInMaintenanceMode(string tenantId, string loginId, string role, string sessionId, string buildVersion, bool isInMaintenanceMode);

		/// <summary>
		/// TenantReportsDatabase carries database and report server names and two sets of report
		/// credentials.
		/// </summary>
		TenantReportsDatabase GetReportProvisionInfo(string tenantId, string loginId, string role, string sessionId, string buildVersion);

		#endregion

		#region Authentication and sessions

		/// <summary>
		/// Every Authenticate method here returns a TenantDbAuth, whose AuthenticationStatus
		/// carries the outcome beside session, provider and connection fields, except
		/// AuthenticateSAPUser, which returns SAPIdentityData.
		/// </summary>
		TenantDbAuth AuthenticateAPI(string loginId, string tenantId);

		TenantDbAuth AuthenticateAPIWithBuildVersion(string loginId, string tenantId, string buildVersion);

		/// <summary>
		/// Identifies the tenant by URL, not by tenant id, and takes the login id second.
		/// </summary>
		TenantDbAuth AuthenticateAnonymousUserWithBuildVersion(string tenantUrl, string loginId, string buildVersion);

		TenantDbAuth AuthenticateDomainUserWithBuildVersion(string tenantId, string userName, string buildVersion);

		/// <summary>
		/// The password and biometric variants, and AuthenticateUserExternal, take
		/// AccountLockingTenantData alongside the credentials; the external variant also takes the
		/// user's IP address.
		/// </summary>
		TenantDbAuth AuthenticateUserWithBuildVersion(string userName, string password, string tenantId, string buildVersion, AccountLockingTenantData accountLockingTenantData);

		TenantDbAuth AuthenticateBioMetricUserWithBuildVersion(string deviceId, string userName, string bioMetricToken, string tenantId, string buildVersion, AccountLockingTenantData accountLockingTenantData);

		TenantDbAuth AuthenticateUserExternal(string userName, string tenantId, string buildVersion, string userIpAddress, AccountLockingTenantData accountLockingTenantData);

		TenantDbAuth AuthenticateByClientAuthenticationKeyAPI(string userName, string clientAuthenticationKey);

		/// <summary>
		/// loginId and role default to null, so a call may pass only the key, client address, user
		/// agent and tenant.
		/// </summary>
		TenantDbAuth AuthenticateWithAPIKeyAndUser(string apiKey, string userHostAddress, string userAgent, string tenantId, string loginId = null, string role = null);

		TenantDbAuth AuthenticateWithTenantAPIKey(string apiKey, string userHostAddress, string userAgent, string tenantId);

		SAPIdentityData AuthenticateSAPUser(string userId, string password);

		TenantDbAuth AuthenticateFRSAdmin(string email, string password, string tenantId, string buildVersion);

		/// <summary>
		/// Resolves an existing session from a key string instead of credentials; the build-version
		/// overload adds that string.
		/// </summary>
		TenantDbAuth GetCredentials(string sessionKey);

		TenantDbAuth GetCredentialsWithBuildVersion(string sessionKey, string buildVersion);

		string GetLoginId(string deviceId, string tenantId);

		ChangePasswordResult ChangeExpiredPassword(string userName, string oldPassword, string newPassword, string confirmPassword, string tenantId);

		bool IsForgotPasswordAllowed(string tenantId);

		/// <summary>
		/// The only collection result in this contract typed as List rather than an array.
		/// </summary>
		List<string> GetUserSessions(string tenantId, string loginId);

		/// <summary>
		/// TerminateSession reports a bool, while RemoveSession returns nothing.
		/// </summary>
		bool TerminateSession(string tenantId, string sessionId);

		void RemoveSession(string tenantId, string sessionId);

		void RemoveAllExpiredSessions(string tenantId);

		int GetTenantTimeout(string tenantId);

		void SetTenantTimeout(string tenantId, int timeout);

		bool GetTenantExternalAuthenticationPriority(string tenantId);

		void SetTenantExternalAuthenticationPriority(string tenantId, bool externalLoginFirst);

		bool GetFramingConfiguration(string tenantId);

		AccountLockingConfiguration GetAccountLockingConfiguration(string tenantId);

		AccountLockInfo[] GetLockedUsers(string tenantId);

		ConcurrentSessionConfiguration GetConcurrentSessionConfiguration(string tenantId);

		void InsertSecurityEvent(SecurityEvent securityEvent);

		ExternalLoginInfo[] GetUserExternalLogins(string tenantId, string userName, ExternalAuthenticationType providerType);

		string[] GetSaaSLoginFromExternalLogin(string tenantId, string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName);

		/// <summary>
		/// Each pair holds a provider name string and a bool; the ForMSP overload adds a host
		/// argument.
		/// </summary>
		SerializablePairOfStringBoolean<string, bool>[] GetIdentityInitiatedProviderNames(string tenantId);

		SerializablePairOfStringBoolean<string, bool>[] GetIdentityInitiatedProviderNamesForMSP(string host, string tenantId);

		SerializablePairOfStringString<string, string>[] GetAuthenticationProviderInfo(string providerName, string tenantId);

		string GetSurveyURL();

		#endregion

		#region Encryption and certificates

		string Encrypt(string value, string tenantId);

		string Decrypt(string value, string tenantId);

		EncryptionKey GetEncryptionKey(string tenantId);

		FRSCertificate GetFRSCertificateByID(string certificateId);

		byte[] GetTenantPublicCertificate(string tenantId);

		string GetTenantCertificateStatus(string tenantId);

		/// <summary>
		/// Both signing calls and DecryptXmlSymmetricKey return SignedString, pairing a result
		/// value with a certificate thumbprint; algorithms are passed as plain strings.
		/// </summary>
		SignedString SignXmlWithTenantCertificate(string tenantId, string xml, string signatureAlgorithm);

		SignedString SignQueryStringWithTenantCertificate(string tenantId, string queryString, string signatureAlgorithm);

		SignedString DecryptXmlSymmetricKey(string tenantId, string keyAlgorithm, byte[] cipherValue);

		#endregion

		#region Features

		/// <summary>
		/// Reads give UserFeatureState values, while SetFeatureUserSetting below writes a plain
		/// bool.
		/// </summary>
		FeatureForUser[] GetUserFeatures(string tenantId, string loginId);

		void SetFeatureUserSetting(string tenantId, string loginId, string featureName, bool value);

		/// <summary>
		/// GetTenantFeatures and GetTenantFeatureStates return the same FeatureForTenant shape.
		/// </summary>
		FeatureForTenant[] GetTenantFeatures(string tenantId);

		FeatureForTenant[] GetTenantFeatureStates(string tenantId);

		void SetTenantFeatureState(string tenantId, string featureName, TenantFeatureState state);

		#endregion

		#region Modules and licences

		/// <summary>
		/// Takes no tenant id, unlike GetTenantModuleStates.
		/// </summary>
		TenantModule[] GetTenantModules();

		TenantModuleState[] GetTenantModuleStates(string tenantId);

		/// <summary>
		/// Insert is keyed by tenant record id, update by tenant id plus module state id, and
		/// remove by tenant id plus module id.
		/// </summary>
		void InsertTenantModule(string tenantRecordId, string moduleId, bool enabled);

		void UpdateTenantModuleState(string tenantId, string moduleStateId, bool enabled);

		void RemoveTenantModuleState(string tenantId, string moduleId);

		DisabledModuleItem[] GetTenantDisabledModuleItems(string tenantId, AccessPolicyLicenseInfo licenseInfo);

		LicensedModule[] GetLicensedModules();

		LicenseBundle[] GetBundles(string tenantId);

		/// <summary>
		/// ReleaseLicense takes the same tenant id and session id as this call.
		/// </summary>
		LicenseResult VerifyAndTakeLicense(string tenantId, string sessionId, string loginId, string role, string bundleName, string[] addOns, bool isNamedUser, string namedLicenseBundle);

		void ReleaseLicense(string tenantId, string sessionId);

		#endregion

		#region OpenID Connect

		OpenIDClient GetOpenIDClient(string clientId);

		string[] GetOpenIDClientsForISMTenant(string tenantId);

		string GetISMTenantForOpenIDClient(string clientId);

		SerializablePairOfStringString<string, string>[] GetUserClaims(string tenantId, string userName, string[] fieldList);

		/// <summary>
		/// Single-token get and delete take a key string, the type of OpenIDToken.Key; the plural
		/// forms filter by subject, client and token type.
		/// </summary>
		OpenIDToken GetOpenIDToken(string key);

		/// <summary>
		/// tokenType is a raw short, the type of OpenIDToken.TokenType, not the OIDCTokenType enum.
		/// </summary>
		OpenIDToken[] GetOpenIDTokens(string subjectId, string clientId, short tokenType);

		void UpsertOpenIDToken(OpenIDToken token);

		void DeleteOpenIDToken(string key);

		void DeleteOpenIDTokens(string subjectId, string clientId, short tokenType);

		void CleanUpOpenIDTokens();

		#endregion

		#region Farm and integrations

		/// <summary>
		/// GetActiveServers wraps host names in ActiveServer objects, while GetServers returns
		/// plain strings.
		/// </summary>
		ActiveServer[] GetActiveServers();

		string[] GetServers();

		bool BypassRemoteHostExecution(string tenantId);

		string GetClientAuthenticationKey(string tenantId);

		string GetClientRequestBaseAddress(string tenantId);

		string GetClientAgentVersionByPlatform(string tenantId, string platform);

		/// <summary>
		/// Parameters run version, platform, installer type, the reverse of the order in the method
		/// name.
		/// </summary>
		byte[] GetInstallerByInstallerTypePlatformVersion(string version, string platform, string installerType);

		TelemetryConfig GetTelemetryConfig();

		string GetFCMClientConfig(string platform);

		TicketClassificationConfiguration GetTicketClassificationConfiguration();

		DSMIntegrationConfig GetDSMIntegrationConfig();

		SerializablePairOfStringString<string, string>[] GetSCWStates();

		UnoLandscape[] GetUnoLandscapes();

		UnoAssetImportConfiguration[] GetUnoAssetImportConfigurations();

		/// <summary>
		/// Reads per tenant, while SetSAPIdentityData takes the whole SAPIdentityData object with
		/// no separate tenant id.
		/// </summary>
		SAPIdentityData GetSAPIdentityDataForTenant(string tenantId);

		void SetSAPIdentityData(SAPIdentityData data);

		BRADALINNotificationItem[] GetBRADALINNotifications();

		#endregion
	}
}
