// Stands in for the central configuration service (CentralConfig.Contract.IConfigServiceAPI) of the server farm.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.Xml;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.SecurityHistory;
using HEAT.Legacy.Authentication.Sso;
using LicenseServerCommon.DTO;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using ServiceManager.Service.Common;

namespace CentralConfig.StandIn
{
	/// <summary>
	/// A single-tenant (and its staging instance: StandIn.StagingDatabase), in-process answer to the central configuration service. The tenant is read from the
	/// appSettings keys StandIn.TenantId, StandIn.TenantUrl, StandIn.ConnectionString and StandIn.ProviderName
	/// (optional: StandIn.DisplayName, StandIn.UseServerTimeZone, StandIn.SessionTimeout, StandIn.EncryptionKey,
	/// StandIn.BackupLocation, StandIn.SurveyUrl, StandIn.TenantCertificate with StandIn.TenantCertificatePassword, StandIn.EulaFile).
	/// Sign-in and sessions answer from the tenant database through the data layer (Authentication, SessionInfo,
	/// APIKeysManagement), as do the account locking and concurrent-session settings, the locked accounts and the users' external logins; OpenID tokens, feature states, security events, the tenant's module states (catalogue: StandIn.Modules),
	/// contact and remote-control data and the licence agreement's acceptance are kept in memory. Licence calls always refuse.
	/// </summary>
	[DefaultServiceImplementation(typeof(IConfigServiceAPI))]
	public partial class ConfigServiceStandIn : IConfigServiceAPI, ServiceManager.CentralConfig.Contract.IConfigServiceAPI
	{
		public const string TenantIdKey = "StandIn.TenantId";
		public const string TenantUrlKey = "StandIn.TenantUrl";
		public const string ConnectionStringKey = "StandIn.ConnectionString";
		public const string ProviderNameKey = "StandIn.ProviderName";
		public const string DisplayNameKey = "StandIn.DisplayName";
		/// <summary>appSettings key: the tenant's default currency (ISO code; USD when not set), shown with catalog prices.</summary>
		public const string DefaultCurrencyKey = "StandIn.DefaultCurrency";
		public const string UseServerTimeZoneKey = "StandIn.UseServerTimeZone";
		public const string SessionTimeoutKey = "StandIn.SessionTimeout";
		public const string EncryptionKeyKey = "StandIn.EncryptionKey";
		public const string BackupLocationKey = "StandIn.BackupLocation";
		public const string SurveyUrlKey = "StandIn.SurveyUrl";
		public const string TenantCertificateKey = "StandIn.TenantCertificate";
		public const string TenantCertificatePasswordKey = "StandIn.TenantCertificatePassword";
		public const string InstallerFolderKey = "StandIn.InstallerFolder";
		public const string ClientAuthenticationKeyKey = "StandIn.ClientAuthenticationKey";
		public const string ClientRequestBaseAddressKey = "StandIn.ClientRequestBaseAddress";
		/// <summary>appSettings key: the database of the tenant's staging instance on the tenant's server (tools/db/db.sh makes tenant_staging).</summary>
		public const string StagingDatabaseKey = "StandIn.StagingDatabase";
		/// <summary>appSettings key: the database of the farm's configuration tenant (ConfigDB, IsConfigDB) on the tenant's server (tools/db/db.sh makes tenant_config).</summary>
		public const string ConfigDatabaseKey = "StandIn.ConfigDatabase";
		/// <summary>appSettings keys: the API base address of the landscape, and its asset-import endpoints as Type=QueryString pairs separated by ';'.</summary>
		public const string UnoApiBaseUriKey = "StandIn.UnoApiBaseUri";
		/// <summary>appSettings key: the landscape's hub web application; while it is set, the tenant belongs to the landscape (TenantConfig.UnoLandscape).</summary>
		public const string UnoHubWebAppUriKey = "StandIn.UnoHubWebAppUri";
		/// <summary>appSettings key prefix: a farm certificate by its id (GetFRSCertificateByID), "path;password", the PFX relative to the web root.</summary>
		public const string FRSCertificateKeyPrefix = "StandIn.FRSCertificate.";
		/// <summary>appSettings key: the OpenID clients of the tenant at the farm's embedded sign-in server, "id:secret:flow" separated by ';'.</summary>
		public const string OpenIDClientsKey = "StandIn.OpenIDClients";
		public const string UnoAssetImportKey = "StandIn.UnoAssetImportConfigurations";
		public const string NeuronsFieldsUrlKey = "StandIn.NeuronsFieldsURL";
		/// <summary>appSettings key: the farm's DSM integration web service, which DSMConfigService.asmx CheckDSMIntegrationWebService verifies.</summary>
		public const string DSMIntegrationUrlKey = "StandIn.DSMIntegrationURL";
		/// <summary>appSettings key: the farm's module catalogue, modules separated by ';', each Name=ItemType:ItemName,... (item types of DataLayer.Modularization.TenantModuleItemType).</summary>
		public const string ModulesKey = "StandIn.Modules";
		/// <summary>appSettings keys: the report server's folder that holds the reports tenants are provisioned with, and the report server machine (the database server when not set).</summary>
		public const string ReportTemplateFolderKey = "StandIn.ReportTemplateFolder";
		public const string ReportServerKey = "StandIn.ReportServer";
		/// <summary>appSettings key: the farm's active licence agreement (an HTML file, relative to the web root); while one is set, the tenant asks its administrators to accept it until one does.</summary>
		public const string EulaFileKey = "StandIn.EulaFile";

		private readonly object _sync = new object();
		private readonly ConcurrentDictionary<string, OpenIDToken> _tokens = new ConcurrentDictionary<string, OpenIDToken>(StringComparer.Ordinal);
		private readonly ConcurrentDictionary<string, TenantFeatureState> _tenantFeatures = new ConcurrentDictionary<string, TenantFeatureState>(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, bool> _userFeatures = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentQueue<SecurityEvent> _securityEvents = new ConcurrentQueue<SecurityEvent>();
		private readonly ConcurrentQueue<PatchLog> _patchLogs = new ConcurrentQueue<PatchLog>();
		private readonly ConcurrentDictionary<string, TenantModuleState> _moduleStates = new ConcurrentDictionary<string, TenantModuleState>(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, TenantContact> _contacts = new ConcurrentDictionary<string, TenantContact>(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, TenantRemoteControlData> _remoteControlData = new ConcurrentDictionary<string, TenantRemoteControlData>(StringComparer.OrdinalIgnoreCase);
		private bool _stagingCleared;
		private TenantConfig _tenant;
		private TenantConfig _stagingTenant;
		private TenantConfig _configTenant;
		private readonly Lazy<string> _processKey = new Lazy<string>(() => Guid.NewGuid().ToString("N"));
		private bool _externalLoginFirst;
		private bool _selfRegistration;
		private X509Certificate2 _tenantCertificate;
		private SAPIdentityData _sapIdentity;

		private static readonly Lazy<ConfigServiceStandIn> SharedInstance = new Lazy<ConfigServiceStandIn>(() => new ConfigServiceStandIn());

		public ConfigServiceStandIn()
		{
		}

		/// <summary>The one instance the application should use, so that sessions and tokens kept in memory are shared.</summary>
		public static ConfigServiceStandIn Instance
		{
			get { return SharedInstance.Value; }
		}

		/// <summary>Registers the shared instance as the IConfigServiceAPI of the ServiceFactory unless another implementation is registered.</summary>
		public static void Register()
		{
			if (!ServiceFactory.IsRegistered<IConfigServiceAPI>())
			{
				ServiceFactory.Register<IConfigServiceAPI>(Instance);
			}
		}

		#region Settings

		// read once: the web configuration system that Mono switches on with the first request may not see App.config
		private static readonly System.Collections.Specialized.NameValueCollection AppSettings =
			new System.Collections.Specialized.NameValueCollection(ConfigurationManager.AppSettings);

		private static string Setting(string key)
		{
			var value = AppSettings[key];
			return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
		}

		private static string TenantId
		{
			get { return Setting(TenantIdKey); }
		}

		private static string TenantUrl
		{
			get { return Setting(TenantUrlKey) ?? TenantId; }
		}

		private static bool UseServerTimeZone
		{
			get
			{
				bool value;
				return bool.TryParse(Setting(UseServerTimeZoneKey), out value) && value;
			}
		}

		private static int ConfiguredSessionTimeout
		{
			get
			{
				int value;
				return int.TryParse(Setting(SessionTimeoutKey), out value) && value > 0 ? value : 30;
			}
		}

		private TenantConfig Tenant
		{
			get
			{
				if (TenantId == null)
				{
					return null;
				}

				lock (_sync)
				{
					return _tenant ?? (_tenant = NewTenantConfig(TenantId, TenantUrl, "Active"));
				}
			}
		}

		/// <summary>The tenant's staging instance, a tenant of its own (id and url with "_staging") on the staging database (StandIn.StagingDatabase).</summary>
		private TenantConfig StagingTenant
		{
			get
			{
				if (TenantId == null || Setting(StagingDatabaseKey) == null || _stagingCleared)
				{
					return null;
				}

				lock (_sync)
				{
					return _stagingTenant ?? (_stagingTenant = NewTenantConfig(TenantId + "_staging", TenantUrl + "_staging", "Staging"));
				}
			}
		}

		/// <summary>The farm's configuration tenant (Platform.Consts.CommonConst.ConfigDBName), a tenant of its own on StandIn.ConfigDatabase.</summary>
		private TenantConfig ConfigTenant
		{
			get
			{
				if (TenantId == null || Setting(ConfigDatabaseKey) == null)
				{
					return null;
				}

				lock (_sync)
				{
					return _configTenant ?? (_configTenant = NewTenantConfig(Platform.Consts.CommonConst.ConfigDBName, Platform.Consts.CommonConst.ConfigDBName, "Active", true));
				}
			}
		}

		private static TenantConfig NewTenantConfig(string recordId, string url, string status, bool isConfigDB = false)
		{
			return new TenantConfig
			{
				TenantRecordID = recordId,
				TenantUrl = url,
				DisplayName = Setting(DisplayNameKey) ?? url,
				Status = status,
				IsStagingEnvironment = status == "Staging",
				IsConfigDB = isConfigDB,
				AlternateUrls = new string[0],
				CorsUrls = new string[0],
				MetaReadOnlyExclusionList = new List<string>(),
				AttachmentSaveType = "Database",
				PasswordHashAlgorithm = PasswordHashAlgorithm.SHA512.ToString(),
				SecondaryKeyExpirationTimeoutMinutes = ConfiguredSessionTimeout,
				RequireEulaAcceptance = Setting(EulaFileKey) != null,
				EnhancedSearchIndexButton = Setting("StandIn.EnhancedSearchIndexButton") == "true",
				TenantDbConfiguration = new TenantDbConfiguration { DefaultCurrency = Setting(DefaultCurrencyKey) ?? "USD" },
				UnoLandscape = Setting(UnoHubWebAppUriKey) == null ? null : new UnoLandscape
				{
					HubWebAppURI = Setting(UnoHubWebAppUriKey),
					APIBaseURI = Setting(UnoApiBaseUriKey),
					// the landscape verifies the tokens of the farm's sign-in server, signed with the OIDC token signing certificate
					JWTSignatureVerificationCertificate = FRSCertificateOf("OIDCTokenSigningCertificate") is FRSCertificate signing
						? Convert.ToBase64String(new X509Certificate2(signing.Certificate, signing.CertificatePassword).RawData) : null
				}
			};
		}

		private bool IsTenant(string tenantId)
		{
			return TenantFor(tenantId) != null;
		}

		/// <summary>The tenant, its staging instance or the farm's configuration tenant that the id names; null for another.</summary>
		private TenantConfig TenantFor(string tenantId)
		{
			var tenant = Tenant;
			var staging = StagingTenant;
			var config = ConfigTenant;
			return tenant == null || string.IsNullOrEmpty(tenantId) ? null
				: string.Equals(tenantId, tenant.TenantUrl, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(tenantId, tenant.TenantRecordID, StringComparison.OrdinalIgnoreCase)
					// the SOAP APIs of the on-premise installation (ServiceAPI: catalog, survey) sign in to its single tenant as "Default"
					|| string.Equals(tenantId, "Default", StringComparison.OrdinalIgnoreCase) ? tenant
				: staging != null && (string.Equals(tenantId, staging.TenantUrl, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(tenantId, staging.TenantRecordID, StringComparison.OrdinalIgnoreCase)) ? staging
				: config != null && string.Equals(tenantId, config.TenantUrl, StringComparison.OrdinalIgnoreCase) ? config
				: null;
		}

		private TenantConfig RequireTenant(string tenantId)
		{
			if (!IsTenant(tenantId))
			{
				throw new ArgumentException(string.Format("Tenant '{0}' is not configured ({1}).", tenantId, TenantIdKey), "tenantId");
			}

			return TenantFor(tenantId);
		}

		#endregion

		#region Tenants

		public TenantConfig[] GetActiveTenants()
		{
			var tenant = Tenant;
			return tenant == null ? new TenantConfig[0] : new[] { tenant };
		}

		public TenantConfig GetActiveTenantById(string tenantId)
		{
			return TenantFor(tenantId);
		}

		public TenantConfig[] GetActiveTenantsWithSelfRegistration()
		{
			return _selfRegistration ? GetActiveTenants() : new TenantConfig[0];
		}

		public TenantDisplayName[] GetActiveTenantDisplayNames()
		{
			return GetActiveTenants().Select(t => new TenantDisplayName { TenantUrl = t.TenantUrl, DisplayName = t.DisplayName }).ToArray();
		}

		public TenantDbConnection[] GetActiveTenantDbConnections()
		{
			return GetActiveTenants().Select(t => new TenantDbConnection { TenantId = t.TenantUrl, DBConnectionString = Setting(ConnectionStringKey) }).ToArray();
		}

		public TenantSetting GetTenant(string tenantId)
		{
			if (!IsTenant(tenantId))
			{
				return null;
			}

			var tenant = TenantFor(tenantId);
			return new TenantSetting
			{
				RecId = tenant.TenantRecordID,
				TenantRecord = GetTenantRecord(tenantId),
				CreatedDateTime = DateTime.UtcNow,
				SessionTimeout = GetTenantTimeout(tenantId)
			};
		}

		public TenantRecord GetTenantRecord(string tenantId)
		{
			var tenant = RequireTenant(tenantId);
			return new TenantRecord
			{
				TenantId = tenant.TenantUrl,
				ProviderName = Setting(ProviderNameKey) ?? "System.Data.SqlClient",
				DBConnectionString = ConnectionString(tenant),
				UseServerTimeZone = UseServerTimeZone,
				IsInMaintenanceMode = tenant.IsInMaintenanceMode
			};
		}

		public string GetAnonymousInfo(string tenantId)
		{
			return null;
		}

		public bool GetTenantSelfRegistration(string tenantId)
		{
			return IsTenant(tenantId) && _selfRegistration;
		}

		public void SetTenantSelfRegistration(string tenantId, string loginId, string role, string sessionId, string buildVersion, bool enabled)
		{
			RequireTenant(tenantId);
			_selfRegistration = enabled;
		}

		public void SetTenantStatus(string tenantId, string loginId, string role, string sessionId, string buildVersion, string status)
		{
			RequireTenant(tenantId).Status = status;
		}

		public void SetTenantDisplayName(string tenantId, string loginId, string role, string sessionId, string buildVersion, string displayName)
		{
			RequireTenant(tenantId).DisplayName = displayName;
		}

		public TenantContact GetTenantContact(string tenantId)
		{
			TenantContact contact;
			return _contacts.TryGetValue(RequireTenant(tenantId).TenantRecordID, out contact) ? contact : new TenantContact();
		}

		public void SaveTenantContact(string tenantId, string loginId, string role, string sessionId, string buildVersion, TenantContact contact)
		{
			_contacts[RequireTenant(tenantId).TenantRecordID] = contact;
		}

		public void UpdateTenantAttachmentPath(string tenantId, string attachmentPath)
		{
			RequireTenant(tenantId).AttachmentPath = attachmentPath;
		}

		/// <summary>Keeps the remote-control account of the tenant's licence on the tenant's record.</summary>
		public void UpdateTenantRemoteControlData(string tenantRecordId, TenantRemoteControlData data)
		{
			_remoteControlData[RequireTenant(tenantRecordId).TenantRecordID] = data;
		}

		public void SetMetaRevision(string tenantId, int metaRevision)
		{
			RequireTenant(tenantId).MetaRevision = metaRevision;
		}

		/// <summary>The folder of the tenant's database backups (setting StandIn.BackupLocation, relative to the web root).</summary>
		public string ActiveTenantBackupLocation(string tenantId)
		{
			var path = Setting(BackupLocationKey);
			return path == null ? null : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
		}

		/// <summary>
		/// Provisions the tenant (or its staging instance) on the report server: its folder, made again when its reports are
		/// to be overridden, and its data source on the tenant's database.
		/// </summary>
		public void ProvisionTenant(string tenantId, bool overrideExistingReports)
		{
			var connection = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = ConnectionString(RequireTenant(tenantId)) };
			var database = (string)connection["Database"];
			var provision = new ServiceManager.SSRS.RptProvisioning.ReportServices.ProvisionReport(tenantId, new ServiceManager.SSRS.RptProvisioning.ReportServices.ReportingService2005());
			provision.ProvisionFolders(overrideExistingReports);
			provision.CreateConnection((string)connection["Host"], database, (string)connection["Username"], null, false);
		}

		/// <summary>Removes the tenant's folder, with its reports and data source, from the report server.</summary>
		public void DeProvisionTenant(string tenantId)
		{
			new ServiceManager.SSRS.RptProvisioning.ReportServices.ProvisionReport(tenantId, new ServiceManager.SSRS.RptProvisioning.ReportServices.ReportingService2005()).DeprovisionFolder();
		}

		/// <summary>
		/// Publishes the named reports of the report server's template folder (setting StandIn.ReportTemplateFolder) into the
		/// tenant's folder; a report the tenant already has is replaced only when existing reports are to be overridden.
		/// </summary>
		public void ProvisionTenantReports(string tenantId, bool overrideExistingReports, string[] reportNames)
		{
			RequireTenant(tenantId);
			var service = new ServiceManager.SSRS.RptProvisioning.ReportServices.ReportingService2005();
			var provision = new ServiceManager.SSRS.RptProvisioning.ReportServices.ProvisionReport(tenantId, service);
			var templates = new ServiceManager.SSRS.RptProvisioning.ReportServices.ProvisionReport(Setting(ReportTemplateFolderKey)
				?? throw new InvalidOperationException(string.Format("No report template folder is configured (appSettings key {0}).", ReportTemplateFolderKey)), service);
			var existing = new HashSet<string>(provision.ListReports().Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
			foreach (var name in (reportNames ?? new string[0]).Where(n => overrideExistingReports || !existing.Contains(n)))
			{
				provision.PublishReport(templates.GetReportdefinition(name), name, overrideExistingReports);
			}
		}

		public void PatchLog(string tenantId, PatchLog[] logItems)
		{
			if (logItems == null)
			{
				return;
			}

			foreach (var item in logItems)
			{
				_patchLogs.Enqueue(item);
			}
		}

		public TenantCulture[] GetTenantCultures(string tenantId)
		{
			return new[] { new TenantCulture { CultureId = "en-US", DisplayName = "English (United States)", LanguagePack = "en-US", Enabled = true } };
		}

		public string[] GetListOfHiddenRoles(string tenantId)
		{
			return new string[0];
		}

		/// <summary>The farm's active licence agreement (HTML): the file of setting StandIn.EulaFile (relative to the web root), in its language version
		/// Name.{language}.ext where there is one; empty when none is set.</summary>
		public string GetActiveEula(string language)
		{
			var path = Setting(EulaFileKey);
			if (path == null)
			{
				return string.Empty;
			}

			path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.StartsWith("~/") ? path.Substring(2) : path));
			var localized = string.IsNullOrEmpty(language) ? path : Path.ChangeExtension(path, language + Path.GetExtension(path));
			return File.ReadAllText(File.Exists(localized) ? localized : path);
		}

		/// <summary>An administrator accepted the licence agreement for the tenant: it is no longer asked for.</summary>
		public void AcceptEulaForTenant(string tenantRecordId, string loginId)
		{
			RequireTenant(tenantRecordId).RequireEulaAcceptance = false;
		}

		#endregion

		#region Staging

		/// <summary>The tenant of the staging instance: the tenant's name with "_staging", when a staging database is set (StandIn.StagingDatabase).</summary>
		public string StagingTenantApplicationId(string tenantId)
		{
			return TenantFor(tenantId) == Tenant ? StagingTenant?.TenantUrl : null;
		}

		/// <summary>The database of the staging instance of the tenant whose database is named (setting StandIn.StagingDatabase).</summary>
		public string StagingTenantId(string databaseName)
		{
			return Setting(StagingDatabaseKey);
		}

		/// <summary>The tenant's record names its staging instance again, made afresh on the staging database.</summary>
		public void SetStagingInstanceColumnsInTenantRecord(string tenantId, string loginId, string role, string sessionId, string buildVersion)
		{
			SetStagingInstance(tenantId, false);
		}

		/// <summary>The tenant's record no longer names a staging instance: it is no tenant any more.</summary>
		public void ClearStagingInstanceColumnsInTenantRecord(string tenantId, string loginId, string role, string sessionId, string buildVersion)
		{
			SetStagingInstance(tenantId, true);
		}

		private void SetStagingInstance(string tenantId, bool cleared)
		{
			RequireTenant(tenantId);
			lock (_sync)
			{
				_stagingCleared = cleared;
				_stagingTenant = null;
			}
		}

		/// <summary>Locks the tenant's staging instance (its sign-ins answer TenantMaintenance) or opens it again.</summary>
		public void SetStagingIsInMaintenanceMode(string tenantId, string loginId, string role, string sessionId, string buildVersion, bool isInMaintenanceMode)
		{
			var staging = TenantFor(StagingTenantApplicationId(RequireTenant(tenantId).TenantUrl));
			if (staging == null)
			{
				throw new InvalidOperationException(string.Format("Tenant '{0}' has no staging instance ({1}).", tenantId, StagingDatabaseKey));
			}

			staging.IsInMaintenanceMode = isInMaintenanceMode;
		}

		/// <summary>The tenant's database and report server, and the database account reports read with (its connection string).</summary>
		public TenantReportsDatabase GetReportProvisionInfo(string tenantId, string loginId, string role, string sessionId, string buildVersion)
		{
			var tenant = RequireTenant(tenantId);
			var connection = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = ConnectionString(tenant) };
			Func<string, string> value = key => { object v; return connection.TryGetValue(key, out v) ? (string)v : null; };
			return new TenantReportsDatabase
			{
				TenantId = tenant.TenantUrl,
				TenantDb = value("Database"),
				TenantDatabaseServer = value("Host"),
				ReportServer = Setting(ReportServerKey) ?? value("Host"),
				ReportsUser = value("Username"),
				ReportsPassword = value("Password"),
				ReportsSuperUser = value("Username"),
				ReportsSuperUserPassword = value("Password")
			};
		}

		#endregion

		#region Authentication and sessions

		/// <summary>Signs in a user that needs no password (internal services, or a user named by a trusted caller).</summary>
		public TenantDbAuth AuthenticateAPI(string loginId, string tenantId)
		{
			return AuthenticateAPIWithBuildVersion(loginId, tenantId, SessionInfo.NO_BUILD_VERSION);
		}

		public TenantDbAuth AuthenticateAPIWithBuildVersion(string loginId, string tenantId, string buildVersion)
		{
			return SignIn(tenantId, buildVersion, (cps, context) => SecurityAdministration.IsInternalLoginId(loginId)
				? new AuthResult { LoginID = loginId }
				: Authentication.FindUserByName(context, loginId, cps));
		}

		public TenantDbAuth AuthenticateAnonymousUserWithBuildVersion(string tenantUrl, string loginId, string buildVersion)
		{
			return SignIn(tenantUrl, buildVersion, (cps, context) => Authentication.FindUserByName(context, loginId, cps), isAnonymous: true);
		}

		public TenantDbAuth AuthenticateDomainUserWithBuildVersion(string tenantId, string userName, string buildVersion)
		{
#pragma warning disable 0618
			return SignIn(tenantId, buildVersion, (cps, context) => Authentication.AuthenticateDomainUser(context, userName, SecondaryKeyParams(tenantId), cps));
#pragma warning restore 0618
		}

		/// <summary>
		/// Checks the password through the data layer (Authentication.AuthenticateUser). A wrong password or an unknown
		/// user answers AccessDenied; a user who signs in elsewhere gets the list of external logins to try.
		/// </summary>
		public TenantDbAuth AuthenticateUserWithBuildVersion(string userName, string password, string tenantId, string buildVersion, AccountLockingTenantData accountLockingTenantData)
		{
			return SignIn(tenantId, buildVersion, (cps, context) => Authentication.AuthenticateUser(context, userName, password, SecondaryKeyParams(tenantId), cps,
				null, _externalLoginFirst, false, accountLockingTenantData ?? new AccountLockingTenantData { Configuration = AccountLockingConfiguration.Empty }));
		}

		public TenantDbAuth AuthenticateBioMetricUserWithBuildVersion(string deviceId, string userName, string bioMetricToken, string tenantId, string buildVersion, AccountLockingTenantData accountLockingTenantData)
		{
			return SignIn(tenantId, buildVersion, (cps, context) => Authentication.AuthenticateBioMetricUser(context, tenantId, deviceId, userName, bioMetricToken, SecondaryKeyParams(tenantId), cps,
				null, _externalLoginFirst, false, accountLockingTenantData ?? new AccountLockingTenantData { Configuration = AccountLockingConfiguration.Empty }));
		}

		/// <summary>The user was authenticated by an external provider (SAML, OpenID, LDAP): only the tenant's user is looked up.</summary>
		public TenantDbAuth AuthenticateUserExternal(string userName, string tenantId, string buildVersion, string userIpAddress, AccountLockingTenantData accountLockingTenantData)
		{
			return SignIn(tenantId, buildVersion, (cps, context) => Authentication.FindUserByName(context, userName, cps));
		}

		/// <summary>Client authentication keys belong to the farm's remote-control agents; this installation has none.</summary>
		public TenantDbAuth AuthenticateByClientAuthenticationKeyAPI(string userName, string clientAuthenticationKey)
		{
			return new TenantDbAuth { AuthenticationStatus = AuthenticationStatus.AccessDenied, LoginId = userName };
		}

		/// <summary>
		/// Signs in with an API key of the tenant (Bradalin_data_api_key): the key must be active and, when it names computers,
		/// be used from one of them. The key's user and role are used unless the caller names others; a live session already
		/// attached to the key is handed out again.
		/// </summary>
		public TenantDbAuth AuthenticateWithAPIKeyAndUser(string apiKey, string userHostAddress, string userAgent, string tenantId, string loginId = null, string role = null)
		{
			if (!IsTenant(tenantId))
			{
				return new TenantDbAuth { AuthenticationStatus = AuthenticationStatus.TenantNotFound, TenantId = tenantId };
			}

			var cps = TenantConnectionParams(tenantId);
			using (var connection = new Connection(cps, Connection.State.Open))
			{
				string keyLoginId = null;
				string keyRoleId = null;
				var key = string.IsNullOrEmpty(apiKey) ? null : DataLayer.Security.APIKeys.APIKeysManagement.GetAPIKey(apiKey, cps.TenantId, connection, true, out keyLoginId, out keyRoleId);
				if (key == null || !key.Activated
					|| (key.Computers.Count > 0 && !key.Computers.Any(c => string.Equals(c.IPAddress, userHostAddress, StringComparison.OrdinalIgnoreCase))))
				{
					return new TenantDbAuth { AuthenticationStatus = AuthenticationStatus.AccessDenied, TenantId = cps.TenantId };
				}

				var sessionLoginId = string.IsNullOrEmpty(loginId) ? keyLoginId : loginId;
				var sessionRole = string.IsNullOrEmpty(role) ? keyRoleId : role;
				if (string.IsNullOrEmpty(sessionLoginId))
				{
					return new TenantDbAuth { AuthenticationStatus = AuthenticationStatus.AccessDenied, TenantId = cps.TenantId };
				}

				var existing = key.SessionInfo;
				if (existing != null && !existing.IsExpired && string.Equals(existing.LoginId, sessionLoginId, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(existing.KeyInfo.Role ?? string.Empty, sessionRole ?? string.Empty, StringComparison.OrdinalIgnoreCase))
				{
					return SuccessAuth(existing, cps);
				}

				var si = NewSession(sessionLoginId, SessionInfo.NO_BUILD_VERSION, sessionRole, false, false, cps);
				if (string.IsNullOrEmpty(loginId) && string.IsNullOrEmpty(role))
				{
					DataLayer.Security.APIKeys.APIKeysManagement.AttachSession(key, si, connection);
				}

				return SuccessAuth(si, cps);
			}
		}

		public TenantDbAuth AuthenticateWithTenantAPIKey(string apiKey, string userHostAddress, string userAgent, string tenantId)
		{
			return AuthenticateWithAPIKeyAndUser(apiKey, userHostAddress, userAgent, tenantId);
		}

		/// <summary>The SAP identity whose user and password match (SetSAPIdentityData); an empty one when none does.</summary>
		public SAPIdentityData AuthenticateSAPUser(string userId, string password)
		{
			var data = _sapIdentity;
			return data != null && string.Equals(data.UserId, userId, StringComparison.OrdinalIgnoreCase) && data.Password == password
				? data
				: new SAPIdentityData();
		}

		// the farm's own administrators, who sign in to a tenant by their e-mail: StandIn.FarmAdmins (ConfigServiceStandIn.FarmAdmin.cs)
		public TenantDbAuth AuthenticateFRSAdmin(string email, string password, string tenantId, string buildVersion)
		{
			return FarmAdminSignIn(email, password, tenantId, buildVersion);
		}

		public TenantDbAuth GetCredentials(string sessionKey)
		{
			return GetCredentialsWithBuildVersion(sessionKey, null);
		}

		public TenantDbAuth GetCredentialsWithBuildVersion(string sessionKey, string buildVersion)
		{
			var parts = (sessionKey ?? string.Empty).Split('#');
			var auth = new TenantDbAuth { SessionKey = sessionKey };
			if (parts.Length < 2 || string.IsNullOrEmpty(parts[0]) || string.IsNullOrEmpty(parts[1]))
			{
				auth.AuthenticationStatus = AuthenticationStatus.WrongSessionKeyFormat;
				return auth;
			}

			auth.TenantId = parts[0];
			auth.SessionId = parts[1];
			if (!IsTenant(parts[0]))
			{
				auth.AuthenticationStatus = AuthenticationStatus.TenantNotFound;
				return auth;
			}

			// the session row is the record of the session: it is renewed there, as the farm's server does
			var cps = TenantConnectionParams(parts[0]);
			var si = SessionInfo.Select(cps.TenantId, parts[1], cps);
			if (si == null)
			{
				auth.AuthenticationStatus = AuthenticationStatus.SessionNotFound;
				return auth;
			}

			if (si.IsExpired)
			{
				auth.AuthenticationStatus = AuthenticationStatus.SessionExpired;
				return auth;
			}

			var keyParams = SecondaryKeyParams(cps.TenantId);
			si.Renew(TimeSpan.FromTicks(keyParams.ExpirationTimeOut), keyParams.RenewTimeOut, cps);
			auth = SuccessAuth(si, cps);
			auth.SessionKey = sessionKey;
			return auth;
		}

		public string GetLoginId(string deviceId, string tenantId)
		{
			RequireTenant(tenantId);
			return Authentication.GetLoginId(deviceId, tenantId, TenantConnectionParams(tenantId));
		}

		/// <summary>
		/// Changes the password of a user who cannot sign in because it expired: the data layer's ChangePassword runs in a
		/// session of that user that ends with the call (it checks the old password, the policy and the history).
		/// </summary>
		public ChangePasswordResult ChangeExpiredPassword(string userName, string oldPassword, string newPassword, string confirmPassword, string tenantId)
		{
			RequireTenant(tenantId);
			var cps = TenantConnectionParams(tenantId);
			var user = Authentication.FindUserByName(CallerContext(), userName, cps);
			if (user == null)
			{
				return ChangePasswordResult.Unknown;
			}

			var si = NewSession(user.LoginID, SessionInfo.NO_BUILD_VERSION, null, false, false, cps);
			try
			{
				var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(si.TenantId, si.SessionId, cps, false), CallerHttpContext());
				var algorithm = MetaDataDefinition.TenantUtility.GetPasswordHashAlgorithm(si.TenantId, "Frs_CompositeContract_Identity");
				return Authentication.ChangePassword(oldPassword, newPassword, confirmPassword, algorithm, context, null);
			}
			finally
			{
				RemoveSession(si.TenantId, si.SessionId);
			}
		}

		public bool IsForgotPasswordAllowed(string tenantId)
		{
			return IsTenant(tenantId);
		}

		/// <summary>The live sessions of a user, from the session rows of the tenant.</summary>
		public List<string> GetUserSessions(string tenantId, string loginId)
		{
			if (!IsTenant(tenantId))
			{
				return new List<string>();
			}

			var now = DateTime.UtcNow.Ticks;
			using (var connection = new Connection(TenantConnectionParams(tenantId), Connection.State.Open))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_ops_session_secondary_key");
				query.AddField("SessionId");
				query.AddWhere(r => r.tf["LoginId"] == loginId && r.tf["Expiration"] > now);
				return query.Select(r => r.tf["SessionId"].GetString()).ToList();
			}
		}

		/// <summary>Ends a live session: its row goes (SessionInfo.TerminateSession); false when there was none.</summary>
		public bool TerminateSession(string tenantId, string sessionId)
		{
			return IsTenant(tenantId) && SessionInfo.TerminateSession(TenantFor(tenantId).TenantUrl, sessionId, TenantConnectionParams(tenantId));
		}

		public void RemoveSession(string tenantId, string sessionId)
		{
			if (IsTenant(tenantId))
			{
				SessionInfo.CleanUpSessionRecord(TenantFor(tenantId).TenantUrl, sessionId, TenantConnectionParams(tenantId));
			}
		}

		public void RemoveAllExpiredSessions(string tenantId)
		{
			if (!IsTenant(tenantId))
			{
				return;
			}

			SessionInfo.CleanUpExpiredRecords(TenantFor(tenantId).TenantUrl, TenantConnectionParams(tenantId));
		}

		public int GetTenantTimeout(string tenantId)
		{
			var tenant = Tenant;
			return tenant != null ? tenant.SecondaryKeyExpirationTimeoutMinutes : ConfiguredSessionTimeout;
		}

		public void SetTenantTimeout(string tenantId, int timeout)
		{
			RequireTenant(tenantId).SecondaryKeyExpirationTimeoutMinutes = timeout;
		}

		public bool GetTenantExternalAuthenticationPriority(string tenantId)
		{
			return _externalLoginFirst;
		}

		public void SetTenantExternalAuthenticationPriority(string tenantId, bool externalLoginFirst)
		{
			RequireTenant(tenantId);
			_externalLoginFirst = externalLoginFirst;
		}

		/// <summary>Whether the tenant lets its pages be framed, as SecurityAndSession.asmx saves it (system setting Browser/EnableFraming).</summary>
		public bool GetFramingConfiguration(string tenantId)
		{
			return IsTenant(tenantId) && SecurityAdministration.ReadFramingConfiguration(TenantConnectionParams(tenantId));
		}

		/// <summary>The tenant's account locking settings as the program saved them (system settings "SoftLock" of the tenant database).</summary>
		public AccountLockingConfiguration GetAccountLockingConfiguration(string tenantId)
		{
			return IsTenant(tenantId) ? FromTenantDb(tenantId, AccountLockingController.ReadAccountLockingConfigurationFromDb) : AccountLockingConfiguration.Empty;
		}

		/// <summary>The tenant's soft- and hard-locked accounts (the lock fields of its users).</summary>
		public AccountLockInfo[] GetLockedUsers(string tenantId)
		{
			return IsTenant(tenantId) ? FromTenantDb(tenantId, c => AccountLockingController.ReadLockedAccountsFromDb(c).ToArray()) : new AccountLockInfo[0];
		}

		/// <summary>The tenant's concurrent session limits as the program saved them (system settings "ConcurrentSession").</summary>
		public ConcurrentSessionConfiguration GetConcurrentSessionConfiguration(string tenantId)
		{
			return IsTenant(tenantId) ? FromTenantDb(tenantId, ConcurrentSessionController.ReadConcurrentSessionConfigurationFromDb) : ConcurrentSessionConfiguration.Empty;
		}

		private T FromTenantDb<T>(string tenantId, Func<IConnection, T> read)
		{
			using (var connection = new Connection(TenantConnectionParams(tenantId), Connection.State.Open))
			{
				return read(connection);
			}
		}

		public void InsertSecurityEvent(SecurityEvent securityEvent)
		{
			if (securityEvent == null)
			{
				return;
			}

			_securityEvents.Enqueue(securityEvent);
			SecurityEvent dropped;
			while (_securityEvents.Count > 1000 && _securityEvents.TryDequeue(out dropped))
			{
			}
		}

		/// <summary>The user's external logins of one provider type (Bradalin_ExternalLogin of the tenant).</summary>
		public ExternalLoginInfo[] GetUserExternalLogins(string tenantId, string userName, ExternalAuthenticationType providerType)
		{
			return IsTenant(tenantId)
				? FromTenantDb(tenantId, c => Authentication.GetUserExternalLogins(userName, providerType, c).Select(l => new ExternalLoginInfo { LoginId = l.LoginId, ProviderName = l.ProviderName }).ToArray())
				: new ExternalLoginInfo[0];
		}

		/// <summary>The SaaS login of an external login (Bradalin_ExternalLogin of the tenant): login ID, external login ID, provider name; null when none.</summary>
		public string[] GetSaaSLoginFromExternalLogin(string tenantId, string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName)
		{
			if (!IsTenant(tenantId))
			{
				return null;
			}

			using (var connection = new Connection(TenantConnectionParams(tenantId), Connection.State.Open))
			{
				var login = Authentication.GetSaaSAndExternalLogin(CallerContext(), externalLoginId, providerType, emailForExistingProfile, providerName, connection);
				return login.Key == null ? null : new[] { login.Key, login.Value.LoginId, login.Value.ProviderName };
			}
		}

		/// <summary>The enabled single sign-on providers of the tenant (Bradalin_AuthenticationProvider) with their default flag.</summary>
		public SerializablePairOfStringBoolean<string, bool>[] GetIdentityInitiatedProviderNames(string tenantId)
		{
			if (!IsTenant(tenantId))
			{
				return new SerializablePairOfStringBoolean<string, bool>[0];
			}

			using (var connection = new Connection(TenantConnectionParams(tenantId), Connection.State.Open))
			{
				return Authentication.GetIdentityInitiatedProviderNames(connection, tenantId)
					.Select(p => new SerializablePairOfStringBoolean<string, bool>(p.Key, p.Value)).ToArray();
			}
		}

		public SerializablePairOfStringBoolean<string, bool>[] GetIdentityInitiatedProviderNamesForMSP(string host, string tenantId)
		{
			return new SerializablePairOfStringBoolean<string, bool>[0];
		}

		/// <summary>
		/// The settings of one authentication provider of the tenant (its Bradalin_AuthenticationProvider row) as strings:
		/// the certificate in base 64; none when the tenant has no such provider.
		/// </summary>
		public SerializablePairOfStringString<string, string>[] GetAuthenticationProviderInfo(string providerName, string tenantId)
		{
			if (!IsTenant(tenantId))
			{
				return new SerializablePairOfStringString<string, string>[0];
			}

			using (var connection = new Connection(TenantConnectionParams(tenantId), Connection.State.Open))
			{
				IDictionary<string, object> props;
				try
				{
					props = new DatabaseProviderSource(connection).GetSsoProviderProps(providerName);
				}
				catch (InvalidOperationException)
				{
					return new SerializablePairOfStringString<string, string>[0];
				}

				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Bradalin_AuthenticationProvider");
					query.AddFields("RecId", "Certificate");
					query.AddWhere(r => r.tf["Name"] == providerName);
					foreach (Record record in query)
					{
						props["RecId"] = record.tf["RecId"].GetString();
						var certificate = record.tf["Certificate"].IsNull() ? null : record.tf["Certificate"].FetchByteArray();
						props["Certificate"] = certificate == null ? null : Convert.ToBase64String(certificate);
					}
				}

				return props.Where(p => p.Value != null)
					.Select(p => new SerializablePairOfStringString<string, string>(p.Key, Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture))).ToArray();
			}
		}

		public string GetSurveyURL()
		{
			return Setting(SurveyUrlKey);
		}

		private ConnectionParams TenantConnectionParams(string tenantId)
		{
			var tenant = RequireTenant(tenantId);
			return new ConnectionParams(Setting(ProviderNameKey) ?? "System.Data.SqlClient", ConnectionString(tenant), UseServerTimeZone, tenant.TenantUrl);
		}

		/// <summary>The tenant's database (StandIn.ConnectionString); for its staging instance and the configuration tenant their databases on the same server.</summary>
		private static string ConnectionString(TenantConfig tenant)
		{
			var connectionString = Setting(ConnectionStringKey);
			return tenant.IsStagingEnvironment || tenant.IsConfigDB
				? new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString, ["Database"] = Setting(tenant.IsConfigDB ? ConfigDatabaseKey : StagingDatabaseKey) }.ConnectionString
				: connectionString;
		}

		/// <summary>The session key parameters of the tenant: its encryption key (or one made for this process) and its timeout.</summary>
		private TenantSecondaryKeyParams SecondaryKeyParams(string tenantId)
		{
			var timeout = TimeSpan.FromMinutes(GetTenantTimeout(tenantId));
			return new TenantSecondaryKeyParams
			{
				PrimaryEncryptionKey = Setting(EncryptionKeyKey) ?? _processKey.Value,
				ExpirationTimeOut = timeout.Ticks,
				RenewTimeOut = TimeSpan.FromTicks(timeout.Ticks / 2)
			};
		}

		private static Microsoft.AspNetCore.Http.HttpContext CallerHttpContext()
		{
			return SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
		}

		private static ISessionContext CallerContext()
		{
			return new SaaS.WebUI.SessionContext(CallerHttpContext());
		}

		/// <summary>Writes the session row (Frs_ops_session_secondary_key) of a new session and keeps the session in memory.</summary>
		private SessionInfo NewSession(string loginId, string buildVersion, string role, bool isAnonymous, bool isTempPassword, ConnectionParams cps)
		{
			var keyParams = SecondaryKeyParams(cps.TenantId);
			var sessionId = SessionInfo.GenerateId(keyParams.PrimaryEncryptionKey, loginId);
			var si = SessionInfo.GenerateNew(cps.TenantId, loginId, sessionId, keyParams, buildVersion ?? SessionInfo.NO_BUILD_VERSION, role, isAnonymous, isTempPassword, 1);
			si.Insert(cps);
			return si;
		}

		private TenantDbAuth SuccessAuth(SessionInfo si, ConnectionParams cps)
		{
			return new TenantDbAuth
			{
				AuthenticationStatus = AuthenticationStatus.Success,
				TenantId = si.TenantId,
				LoginId = si.LoginId,
				SessionId = si.SessionId,
				SessionKey = si.GetSessionKey().ToString(),
				ProviderName = cps.Provider,
				ConnectionString = cps.ConnectionString,
				UseServerTimeZone = cps.UseServerTimeZone
			};
		}

		/// <summary>
		/// Runs a data-layer check and opens a session for the user it answers. No user: AccessDenied; a user who signs
		/// in with an external provider: AccessDenied with the logins to try; too many sessions: MaximumConcurrentSessionReached.
		/// </summary>
		private TenantDbAuth SignIn(string tenantId, string buildVersion, Func<ConnectionParams, ISessionContext, AuthResult> check, bool isAnonymous = false)
		{
			if (!IsTenant(tenantId))
			{
				return new TenantDbAuth { AuthenticationStatus = AuthenticationStatus.TenantNotFound, TenantId = tenantId };
			}

			var cps = TenantConnectionParams(tenantId);
			var auth = new TenantDbAuth
			{
				AuthenticationStatus = AuthenticationStatus.AccessDenied,
				TenantId = cps.TenantId,
				ProviderName = cps.Provider,
				ConnectionString = cps.ConnectionString,
				UseServerTimeZone = cps.UseServerTimeZone
			};
			var result = check(cps, CallerContext());
			if (result == null)
			{
				return auth;
			}

			if (string.IsNullOrEmpty(result.LoginID))
			{
				auth.SsoLoginList = (result.SsoAuthInfo ?? new HEAT.Legacy.Authentication.Sso.SsoLogin[0])
					.Select(l => new ExternalLoginInfo { LoginId = l.LoginId, ProviderName = l.ProviderName }).ToArray();
				return auth;
			}

			string role = null;
			using (var connection = new Connection(cps, Connection.State.Open))
			{
				if (!Authentication.IsFurtherConcurrentSessionPossible(result.LoginID, connection, result.IsAuthenticatingUserNamed, null))
				{
					auth.AuthenticationStatus = AuthenticationStatus.MaximumConcurrentSessionReached;
					auth.LoginId = result.LoginID;
					return auth;
				}
				// the internal services login works in the tenant's administrator role (SecurityAdministration.GetAdminRoleName)
				if (string.Equals(result.LoginID, ODB.InternalServices, StringComparison.OrdinalIgnoreCase))
				{
					role = SecurityAdministration.GetAdminRole(connection);
				}
			}

			var session = SuccessAuth(NewSession(result.LoginID, buildVersion, role, isAnonymous, result.TempPassword, cps), cps);
			if (TenantFor(tenantId).IsInMaintenanceMode)
			{
				// the caller lets only the maintenance users through
				session.AuthenticationStatus = AuthenticationStatus.TenantMaintenance;
			}

			return session;
		}

		#endregion

		#region Encryption and certificates

		// the farm encrypts with the tenant's key through the same service as the data layer (EncryptionController), so
		// values encrypted here and there agree (a mobile device is looked up by its encrypted ID both ways)
		public string Encrypt(string value, string tenantId)
		{
			if (value == null)
			{
				return null;
			}

			var key = GetEncryptionKey(tenantId);
			return new ServiceManager.Encryption.EncryptionService().Encrypt(value, key.cKey, key.tkey);
		}

		public string Decrypt(string value, string tenantId)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			var key = GetEncryptionKey(tenantId);
			return new ServiceManager.Encryption.EncryptionService().Decrypt(value, key.cKey, key.tkey);
		}

		public EncryptionKey GetEncryptionKey(string tenantId)
		{
			var secret = Setting(EncryptionKeyKey);
			if (secret == null)
			{
				throw new InvalidOperationException(string.Format("No encryption key is configured (appSettings key {0}).", EncryptionKeyKey));
			}

			using (var sha = SHA256.Create())
			{
				var tenantKey = sha.ComputeHash(Encoding.UTF8.GetBytes(secret + "|" + (tenantId ?? string.Empty).ToLowerInvariant()));
				return new EncryptionKey { cKey = secret, tkey = BitConverter.ToString(tenantKey).Replace("-", string.Empty) };
			}
		}

		public FRSCertificate GetFRSCertificateByID(string certificateId)
		{
			return FRSCertificateOf(certificateId);
		}

		/// <summary>The farm certificate of StandIn.FRSCertificate.&lt;id&gt; ("path;password"); null when none is set.</summary>
		private static FRSCertificate FRSCertificateOf(string certificateId)
		{
			var setting = Setting(FRSCertificateKeyPrefix + certificateId);
			if (setting == null)
			{
				return null;
			}

			var parts = setting.Split(new[] { ';' }, 2);
			var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, parts[0].StartsWith("~/") ? parts[0].Substring(2) : parts[0]));
			return new FRSCertificate { Certificate = File.ReadAllBytes(path), CertificatePassword = parts.Length > 1 ? parts[1] : null };
		}

		public byte[] GetTenantPublicCertificate(string tenantId)
		{
			return RequireTenantCertificate(tenantId).RawData;
		}

		public string GetTenantCertificateStatus(string tenantId)
		{
			var certificate = FindTenantCertificate(tenantId);
			if (certificate == null)
			{
				return "NotConfigured";
			}

			var now = DateTime.Now;
			return now < certificate.NotBefore ? "NotYetValid" : now > certificate.NotAfter ? "Expired" : "Valid";
		}

		public SignedString SignXmlWithTenantCertificate(string tenantId, string xml, string signatureAlgorithm)
		{
			var certificate = RequireTenantCertificate(tenantId);
			var algorithm = signatureAlgorithm ?? SignedXml.XmlDsigRSASHA256Url;
			string digestMethod;
			SignatureHash(algorithm, out digestMethod);

			var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
			document.LoadXml(xml);
			var root = document.DocumentElement;
			var id = root.GetAttribute("ID");
			using (var rsa = certificate.GetRSAPrivateKey())
			{
				var signedXml = new SignedXml(document) { SigningKey = rsa };
				signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
				signedXml.SignedInfo.SignatureMethod = algorithm;
				var reference = new Reference(string.IsNullOrEmpty(id) ? string.Empty : "#" + id) { DigestMethod = digestMethod };
				reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
				reference.AddTransform(new XmlDsigExcC14NTransform());
				signedXml.AddReference(reference);
				signedXml.KeyInfo = new KeyInfo();
				signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
				signedXml.ComputeSignature();

				var signature = document.ImportNode(signedXml.GetXml(), true);
				var issuer = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Issuer" && e.NamespaceURI == "urn:oasis:names:tc:SAML:2.0:assertion");
				if (issuer != null)
				{
					root.InsertAfter(signature, issuer);
				}
				else
				{
					root.PrependChild(signature);
				}
			}

			return new SignedString { CertificateThumbprint = certificate.Thumbprint, Value = document.OuterXml };
		}

		public SignedString SignQueryStringWithTenantCertificate(string tenantId, string queryString, string signatureAlgorithm)
		{
			var certificate = RequireTenantCertificate(tenantId);
			var algorithm = signatureAlgorithm ?? SignedXml.XmlDsigRSASHA256Url;
			string digestMethod;
			var hash = SignatureHash(algorithm, out digestMethod);

			var query = (queryString ?? string.Empty).TrimStart('?');
			var named = HttpUtility.ParseQueryString(query)["SigAlg"];
			if (named == null)
			{
				query += (query.Length == 0 ? string.Empty : "&") + "SigAlg=" + HttpUtility.UrlEncode(algorithm);
			}
			else if (named != algorithm)
			{
				throw new ArgumentException(string.Format("The query string names the signature algorithm '{0}', not '{1}'.", named, algorithm), "queryString");
			}

			using (var rsa = certificate.GetRSAPrivateKey())
			{
				var signature = rsa.SignData(Encoding.UTF8.GetBytes(query), hash, RSASignaturePadding.Pkcs1);
				return new SignedString { CertificateThumbprint = certificate.Thumbprint, Value = query + "&Signature=" + HttpUtility.UrlEncode(Convert.ToBase64String(signature)) };
			}
		}

		/// <summary>Answers without a thumbprint when no certificate is configured: the caller reports that to the user.</summary>
		public SignedString DecryptXmlSymmetricKey(string tenantId, string keyAlgorithm, byte[] cipherValue)
		{
			var certificate = FindTenantCertificate(tenantId);
			if (certificate == null)
			{
				return new SignedString();
			}

			RSAEncryptionPadding padding;
			switch (keyAlgorithm)
			{
				case EncryptedXml.XmlEncRSA15Url:
					padding = RSAEncryptionPadding.Pkcs1;
					break;
				case EncryptedXml.XmlEncRSAOAEPUrl:
					padding = RSAEncryptionPadding.OaepSHA1;
					break;
				default:
					throw new ArgumentException(string.Format("Key transport algorithm '{0}' is not supported.", keyAlgorithm), "keyAlgorithm");
			}

			using (var rsa = certificate.GetRSAPrivateKey())
			{
				return new SignedString { CertificateThumbprint = certificate.Thumbprint, Value = Convert.ToBase64String(rsa.Decrypt(cipherValue, padding)) };
			}
		}

		private X509Certificate2 RequireTenantCertificate(string tenantId)
		{
			var certificate = FindTenantCertificate(tenantId);
			if (certificate == null)
			{
				// arrives as the remote service's fault would: RelyingPartyMetadata handles SoapException
				throw new System.Web.Services.Protocols.SoapException(string.Format("No tenant certificate is configured (appSettings key {0}).", TenantCertificateKey), System.Web.Services.Protocols.SoapException.ServerFaultCode);
			}

			return certificate;
		}

		private X509Certificate2 FindTenantCertificate(string tenantId)
		{
			RequireTenant(tenantId);
			var path = Setting(TenantCertificateKey);
			if (path == null)
			{
				return null;
			}

			path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.StartsWith("~/") ? path.Substring(2) : path));
			var password = Setting(TenantCertificatePasswordKey);
			lock (_sync)
			{
				if (_tenantCertificate == null)
				{
					if (!File.Exists(path))
					{
						throw new InvalidOperationException(string.Format("The tenant certificate {0} does not exist (appSettings key {1}).", path, TenantCertificateKey));
					}

					var certificate = new X509Certificate2(path, password, X509KeyStorageFlags.MachineKeySet);
					if (!certificate.HasPrivateKey)
					{
						throw new InvalidOperationException(string.Format("The tenant certificate {0} holds no private key (appSettings key {1}).", path, TenantCertificateKey));
					}

					_tenantCertificate = certificate;
				}

				return _tenantCertificate;
			}
		}

		private static HashAlgorithmName SignatureHash(string signatureAlgorithm, out string digestMethod)
		{
			switch (signatureAlgorithm)
			{
				case SignedXml.XmlDsigRSASHA1Url:
					digestMethod = SignedXml.XmlDsigSHA1Url;
					return HashAlgorithmName.SHA1;
				case SignedXml.XmlDsigRSASHA256Url:
					digestMethod = SignedXml.XmlDsigSHA256Url;
					return HashAlgorithmName.SHA256;
				default:
					throw new ArgumentException(string.Format("Signature algorithm '{0}' is not supported.", signatureAlgorithm), "signatureAlgorithm");
			}
		}

		#endregion

		#region Features

		/// <summary>A user's features: the tenant's (SetTenantFeatureState) in the tenant's state, the user's own setting (SetFeatureUserSetting) only where the tenant
		/// runs the feature as a pilot; then the user's own settings of features the tenant has none of.</summary>
		public FeatureForUser[] GetUserFeatures(string tenantId, string loginId)
		{
			var prefix = (tenantId ?? string.Empty) + "|" + (loginId ?? string.Empty) + "|";
			var tenant = GetTenantFeatures(tenantId);
			return tenant.Select(f => new FeatureForUser { FeatureName = f.FeatureName, state = UserState(f.state, prefix + f.FeatureName) })
				.Concat(_userFeatures
				.Where(p => p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !tenant.Any(f => string.Equals(prefix + f.FeatureName, p.Key, StringComparison.OrdinalIgnoreCase)))
				.Select(p => new FeatureForUser { FeatureName = p.Key.Substring(prefix.Length), state = p.Value ? UserFeatureState.ON : UserFeatureState.OFF }))
				.ToArray();
		}

		private UserFeatureState UserState(TenantFeatureState state, string userKey)
		{
			bool own;
			switch (state)
			{
				case TenantFeatureState.unavailable:
					return UserFeatureState.NotPurchased;
				case TenantFeatureState.Off:
				case TenantFeatureState.Disabled:
					return UserFeatureState.OFF;
				case TenantFeatureState.Pilot:
					return _userFeatures.TryGetValue(userKey, out own) ? (own ? UserFeatureState.ON : UserFeatureState.OFF) : UserFeatureState.Available;
				default:
					return UserFeatureState.ON;
			}
		}

		public void SetFeatureUserSetting(string tenantId, string loginId, string featureName, bool value)
		{
			_userFeatures[(tenantId ?? string.Empty) + "|" + (loginId ?? string.Empty) + "|" + featureName] = value;
		}

		public FeatureForTenant[] GetTenantFeatures(string tenantId)
		{
			var prefix = (tenantId ?? string.Empty) + "|";
			return _tenantFeatures
				.Where(p => p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				.Select(p => new FeatureForTenant { FeatureName = p.Key.Substring(prefix.Length), state = p.Value })
				.ToArray();
		}

		public FeatureForTenant[] GetTenantFeatureStates(string tenantId)
		{
			return GetTenantFeatures(tenantId);
		}

		public void SetTenantFeatureState(string tenantId, string featureName, TenantFeatureState state)
		{
			_tenantFeatures[(tenantId ?? string.Empty) + "|" + featureName] = state;
		}

		#endregion

		#region Modules and licences

		/// <summary>The module catalogue (setting StandIn.Modules): each module's name with its items as ItemType:ItemName.</summary>
		private static Dictionary<string, string[]> Modules
		{
			get
			{
				return (Setting(ModulesKey) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(m => m.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
					.ToDictionary(p => p[0].Trim(), p => p[1].Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).ToArray(), StringComparer.OrdinalIgnoreCase);
			}
		}

		/// <summary>A module's id: made from its name, so that it stays the same from one start to the next.</summary>
		private static string ModuleId(string name)
		{
			using (var md5 = MD5.Create())
			{
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant()))).ToString("N").ToUpperInvariant();
			}
		}

		private IEnumerable<KeyValuePair<string, TenantModuleState>> ModuleStatesOf(TenantConfig tenant)
		{
			return tenant == null ? Enumerable.Empty<KeyValuePair<string, TenantModuleState>>()
				: _moduleStates.Where(p => p.Key.StartsWith(tenant.TenantRecordID + "|", StringComparison.OrdinalIgnoreCase));
		}

		public TenantModule[] GetTenantModules()
		{
			return Modules.Keys.Select(n => new TenantModule { Id = ModuleId(n), Name = n }).ToArray();
		}

		public TenantModuleState[] GetTenantModuleStates(string tenantId)
		{
			return ModuleStatesOf(TenantFor(tenantId)).Select(p => p.Value).ToArray();
		}

		/// <summary>Gives the tenant a module of the catalogue, enabled or not; a module the tenant has already is refused.</summary>
		public void InsertTenantModule(string tenantRecordId, string moduleId, bool enabled)
		{
			var tenant = RequireTenant(tenantRecordId);
			var modules = Modules;
			var name = modules.Keys.FirstOrDefault(n => ModuleId(n) == moduleId);
			if (name == null)
			{
				throw new ArgumentException(string.Format("Module '{0}' is not in the catalogue ({1}).", moduleId, ModulesKey), "moduleId");
			}

			var state = new TenantModuleState { ModuleStateId = Guid.NewGuid().ToString("N").ToUpperInvariant(), ModuleName = name, ModuleDescription = string.Join(", ", modules[name]), Enabled = enabled };
			if (!_moduleStates.TryAdd(tenant.TenantRecordID + "|" + name, state))
			{
				throw new InvalidOperationException(string.Format("Tenant '{0}' has module '{1}' already.", tenantRecordId, name));
			}
		}

		public void UpdateTenantModuleState(string tenantId, string moduleStateId, bool enabled)
		{
			var state = ModuleStatesOf(RequireTenant(tenantId)).Select(p => p.Value).FirstOrDefault(s => s.ModuleStateId == moduleStateId);
			if (state == null)
			{
				throw new ArgumentException(string.Format("Tenant '{0}' has no module state '{1}'.", tenantId, moduleStateId), "moduleStateId");
			}

			state.Enabled = enabled;
		}

		public void RemoveTenantModuleState(string tenantId, string moduleId)
		{
			TenantModuleState removed;
			foreach (var state in ModuleStatesOf(RequireTenant(tenantId)).Where(p => ModuleId(p.Value.ModuleName) == moduleId).ToArray())
			{
				_moduleStates.TryRemove(state.Key, out removed);
			}
		}

		/// <summary>The items of the tenant's disabled modules. No licence server answers here: bundles filter nothing.</summary>
		public DisabledModuleItem[] GetTenantDisabledModuleItems(string tenantId, AccessPolicyLicenseInfo licenseInfo)
		{
			var modules = Modules;
			return ModuleStatesOf(TenantFor(tenantId)).Select(p => p.Value).Where(s => !s.Enabled && modules.ContainsKey(s.ModuleName))
				.SelectMany(s => modules[s.ModuleName].Select(i => i.Split(new[] { ':' }, 2)).Where(i => i.Length == 2).Select(i => new DisabledModuleItem
				{
					ItemType = i[0].Trim(),
					Name = i[1].Trim(),
					IncludeSubtypes = i[1].Trim().EndsWith("#"),
					ModuleName = s.ModuleName,
					ModuleStateId = s.ModuleStateId
				})).ToArray();
		}

		public LicensedModule[] GetLicensedModules()
		{
			return new LicensedModule[0];
		}

		public LicenseBundle[] GetBundles(string tenantId)
		{
			return new LicenseBundle[0];
		}

		public LicenseResult VerifyAndTakeLicense(string tenantId, string sessionId, string loginId, string role, string bundleName, string[] addOns, bool isNamedUser, string namedLicenseBundle)
		{
			// no licence server answers: the caller tells the user in its own words
			return new LicenseResult { Success = false };
		}

		public void ReleaseLicense(string tenantId, string sessionId)
		{
		}

		#endregion

		#region OpenID Connect

		/// <summary>An OpenID client of the tenant (StandIn.OpenIDClients): enabled, its secret and flow, all scopes, JWT access tokens.</summary>
		public OpenIDClient GetOpenIDClient(string clientId)
		{
			return (Setting(OpenIDClientsKey) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(c => c.Trim().Split(new[] { ':' }, 3)).Where(c => c.Length == 3 && c[0] == clientId)
				.Select(c => new OpenIDClient
				{
					ClientId = c[0], ClientName = c[0], ISMTenantId = TenantId, Enabled = true, Flow = c[2], AllowAccessToAllScopes = true,
					AccessTokenType = "Jwt", ClientSecrets = new[] { new OpenIDSecret { Value = c[1] } }
				}).FirstOrDefault();
		}

		public string[] GetOpenIDClientsForISMTenant(string tenantId)
		{
			return IsTenant(tenantId)
				? (Setting(OpenIDClientsKey) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim().Split(':')[0]).ToArray()
				: new string[0];
		}

		public string GetISMTenantForOpenIDClient(string clientId)
		{
			return GetOpenIDClient(clientId) == null ? null : TenantId;
		}

		/// <summary>The named fields of the user's identity record (Profile, or the identity store where it exists), as text.</summary>
		public SerializablePairOfStringString<string, string>[] GetUserClaims(string tenantId, string userName, string[] fieldList)
		{
			RequireTenant(tenantId);
			using (var connection = new Connection(TenantConnectionParams(tenantId), Connection.State.Open))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
				query.AddFields(fieldList);
				query.AddWhere(r => r.tf["LoginID"] == userName);
				foreach (Record record in query)
				{
					return fieldList.Select(f => new SerializablePairOfStringString<string, string>(f, record.tf[f].IsNull() ? null : record.tf[f].GetString())).ToArray();
				}
			}

			return new SerializablePairOfStringString<string, string>[0];
		}

		public OpenIDToken GetOpenIDToken(string key)
		{
			OpenIDToken token;
			if (key == null || !_tokens.TryGetValue(key, out token))
			{
				return null;
			}

			if (token.Expiry < DateTime.UtcNow)
			{
				_tokens.TryRemove(key, out token);
				return null;
			}

			return token;
		}

		public OpenIDToken[] GetOpenIDTokens(string subjectId, string clientId, short tokenType)
		{
			return _tokens.Values.Where(t => Matches(t, subjectId, clientId, tokenType) && t.Expiry >= DateTime.UtcNow).ToArray();
		}

		public void UpsertOpenIDToken(OpenIDToken token)
		{
			if (token == null || token.Key == null)
			{
				throw new ArgumentNullException("token");
			}

			_tokens[token.Key] = token;
		}

		public void DeleteOpenIDToken(string key)
		{
			OpenIDToken removed;
			if (key != null)
			{
				_tokens.TryRemove(key, out removed);
			}
		}

		public void DeleteOpenIDTokens(string subjectId, string clientId, short tokenType)
		{
			foreach (var token in _tokens.Values.Where(t => Matches(t, subjectId, clientId, tokenType)).ToArray())
			{
				DeleteOpenIDToken(token.Key);
			}
		}

		public void CleanUpOpenIDTokens()
		{
			var now = DateTime.UtcNow;
			foreach (var token in _tokens.Values.Where(t => t.Expiry < now).ToArray())
			{
				DeleteOpenIDToken(token.Key);
			}
		}

		private static bool Matches(OpenIDToken token, string subjectId, string clientId, short tokenType)
		{
			return token.TokenType == tokenType
				&& string.Equals(token.SubjectId, subjectId, StringComparison.Ordinal)
				&& (clientId == null || string.Equals(token.ClientId, clientId, StringComparison.Ordinal));
		}

		#endregion

		#region Farm and integrations

		public ActiveServer[] GetActiveServers()
		{
			return new ActiveServer[0];
		}

		public string[] GetServers()
		{
			return new string[0];
		}

		public bool BypassRemoteHostExecution(string tenantId)
		{
			return false;
		}

		/// <summary>The key the tenant's client agents authenticate with (setting StandIn.ClientAuthenticationKey); none when not set.</summary>
		public string GetClientAuthenticationKey(string tenantId)
		{
			return IsTenant(tenantId) ? Setting(ClientAuthenticationKeyKey) : null;
		}

		/// <summary>The address the tenant's client agents send their requests to (setting StandIn.ClientRequestBaseAddress).</summary>
		public string GetClientRequestBaseAddress(string tenantId)
		{
			return IsTenant(tenantId) ? Setting(ClientRequestBaseAddressKey) : null;
		}

		/// <summary>The highest version of the platform's client installer in the installer folder (files
		/// ClientInstaller_{platform}_{version}.*), or null when the folder holds none.</summary>
		public string GetClientAgentVersionByPlatform(string tenantId, string platform)
		{
			if (!IsTenant(tenantId))
			{
				return null;
			}
			string prefix = "ClientInstaller_" + platform + "_";
			return InstallerFiles(prefix + "*")
				.Select(f => Path.GetFileNameWithoutExtension(f).Substring(prefix.Length))
				.Select(v => { Version parsed; return Version.TryParse(v, out parsed) ? parsed : null; })
				.Where(v => v != null).OrderByDescending(v => v).Select(v => v.ToString()).FirstOrDefault();
		}

		/// <summary>The installer binary {installerType}_{platform}_{version}.* of the installer folder (setting StandIn.InstallerFolder).</summary>
		public byte[] GetInstallerByInstallerTypePlatformVersion(string version, string platform, string installerType)
		{
			var file = InstallerFiles(installerType + "_" + platform + "_" + version + ".*").FirstOrDefault();
			return file == null ? null : File.ReadAllBytes(file);
		}

		private static string[] InstallerFiles(string pattern)
		{
			var folder = Setting(InstallerFolderKey);
			if (folder == null)
			{
				return new string[0];
			}
			folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder.StartsWith("~/") ? folder.Substring(2) : folder));
			return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : new string[0];
		}

		public TelemetryConfig GetTelemetryConfig()
		{
			return new TelemetryConfig { EnableApplicationInsights = false };
		}

		/// <summary>The farm's push (Firebase) client configuration of a mobile platform: the file of setting StandIn.FcmClientConfig.{platform}
		/// (relative to the web root); none when it is not set.</summary>
		public string GetFCMClientConfig(string platform)
		{
			var path = Setting("StandIn.FcmClientConfig." + platform);
			return path == null ? null : File.ReadAllText(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)));
		}

		/// <summary>The Neurons fields API of ticket classification (setting StandIn.NeuronsFieldsURL).</summary>
		public TicketClassificationConfiguration GetTicketClassificationConfiguration()
		{
			return new TicketClassificationConfiguration { NeuronsFieldsURL = Setting(NeuronsFieldsUrlKey) };
		}

		/// <summary>The farm's DSM integration web service (setting StandIn.DSMIntegrationURL); none when it is not set.</summary>
		public DSMIntegrationConfig GetDSMIntegrationConfig()
		{
			var url = Setting(DSMIntegrationUrlKey);
			return url == null ? null : new DSMIntegrationConfig { Url = url };
		}

		public SerializablePairOfStringString<string, string>[] GetSCWStates()
		{
			return new SerializablePairOfStringString<string, string>[0];
		}

		public UnoLandscape[] GetUnoLandscapes()
		{
			string api = Setting(UnoApiBaseUriKey);
			return api == null ? new UnoLandscape[0] : new[] { new UnoLandscape { APIBaseURI = api } };
		}

		public UnoAssetImportConfiguration[] GetUnoAssetImportConfigurations()
		{
			return (Setting(UnoAssetImportKey) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
				.Select(p => new UnoAssetImportConfiguration { Type = p[0].Trim(), QueryString = p[1].Trim() }).ToArray();
		}

		public SAPIdentityData GetSAPIdentityDataForTenant(string tenantId)
		{
			return IsTenant(tenantId) ? _sapIdentity : null;
		}

		public void SetSAPIdentityData(SAPIdentityData data)
		{
			if (data != null)
			{
				RequireTenant(data.TenantUrl ?? TenantId);
			}

			_sapIdentity = data;
		}

		/// <summary>appSettings key: the farm's published maintenance and release notifications, which the farm's operator writes (the program
		/// only reads them): an XML file (relative to the web root) of BRADALINNotificationItem elements under ArrayOfBRADALINNotificationItem.</summary>
		public const string NotificationsFileKey = "StandIn.NotificationsFile";

		/// <summary>The farm's notifications of the file StandIn.NotificationsFile; none while it is not set or missing.</summary>
		public BRADALINNotificationItem[] GetBRADALINNotifications()
		{
			var path = Setting(NotificationsFileKey);
			path = path == null ? null : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.StartsWith("~/") ? path.Substring(2) : path));
			if (path == null || !File.Exists(path))
			{
				return new BRADALINNotificationItem[0];
			}

			using (var stream = File.OpenRead(path))
			{
				return (BRADALINNotificationItem[])new System.Xml.Serialization.XmlSerializer(typeof(BRADALINNotificationItem[])).Deserialize(stream);
			}
		}

		#endregion
	}
}
