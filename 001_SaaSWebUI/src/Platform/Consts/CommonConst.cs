/*
 * Holds shared constants: SQL Server role and database names, web config XML node and attribute
 * names, built-in Windows service accounts, state keys, ports and attachment storage types. It
 * also has a lazily built map from site keys to IIS application pool names. All values are
 * compile-time constants except that map, which is created on first read and then shared.
 */
using System.Collections.Generic;

namespace Platform.Consts
{
    public class CommonConst
    {
        public const string FileGroup_PRIMARY = "PRIMARY";

        public const string DB_UNLIMITED = "UNLIMITED";

        public const string DB_MASTER = "master";

        public const string DB_NONE = "none";

        /// <summary>
        /// Fixed SQL Server database roles; the server-level roles follow.
        /// </summary>
        public const string DB_ROLE_DATAREADONLY = "db_datareader";

        public const string DB_ROLE_DATAWRITER = "db_datawriter";

        public const string DB_ROLE_DBOWNER = "db_owner";

        public const string DB_SERVER_ROLE_SECURITYADMIN = "securityadmin";

        public const string DB_SERVER_ROLE_SYSADMIN = "sysadmin";

        public const string DB_SERVER_ROLE_BULKADMIN = "bulkadmin";

        public const string DB_SERVER_ROLE_DBCREATOR = "dbcreator";

        public const string DB_SERVER_ROLE_DISKADMIN = "diskadmin";

        public const string DB_SERVER_ROLE_PROCESSADMIN = "processadmin";

        public const string DB_SERVER_ROLE_SERVERADMIN = "serveradmin";

        public const string DB_SERVER_ROLE_SETUPADMIN = "setupadmin";

        public const string LOCALHOST = "localhost";

        public const string ConfigDBName = "ConfigDB";

        /// <summary>
        /// The name SQL Server uses for its default instance.
        /// </summary>
        public const string Instance_MSSQLSERVER = "MSSQLSERVER";

        /// <summary>
        /// Eight asterisks used as a mask value rather than a real password.
        /// </summary>
        public const string Unknown_password = "********";

        public const string SQLSERVERAGENT = "SQLSERVERAGENT";

        public const string DEFAULT_USER = "admin";

        public const string SYMBOL_HYPHEN = "-";

        public const string HTTPS = "https";

        public const string HTTP = "http";

        public const string HttpBinding_SecurityMode_Transport = "Transport";

        public const string HttpBinding_SecurityMode_None = "None";

        public const string MB = "MB";

        public const string PERCENT_SIGN = "%";

        /// <summary>
        /// A verbatim string holding one backslash.
        /// </summary>
        public const string BACKSLASH_SIGN = @"\";

        public const string CANCELED = "Canceled";

        public const string FILE_NAME_WEBCONFIG = "Web.config";

        public const string NT_AUTHORITY = @"NT AUTHORITY";

        public const string HEAT = "HEAT";

        public const string FILE_NAME_APPSETTINGS_JSON = "appsettings.json";

        public const string K_ConfigDBConnection = "ConfigDBConnection";

        public const string K_ITSMDB = "ITSMDB";

        public const string K_LicenseState = "LicenseState";

        public const string K_PoolIndentity = "HEATPoolIndentity";

        public const string K_IMAppServerSetting = "IMAppServerSettingEntity";

        public const string K_TenantAdminLogin = "TenantAdminLogin";

        /// <summary>
        /// Node and attribute names matched case-sensitively against web config XML, as in
        /// SCWServiceAPI's appSettings and client endpoint edits.
        /// </summary>
        public const string NODE_ADD = "add";

        public const string ATTRIBUTES_NAME = "name";

        public const string ATTRIBUTES_KEY = "key";

        public const string ATTRIBUTES_VALUE = "value";

        public const string NODE_APPSETTINGS = "appSettings";

        public const string NODE_SECURITY = "security";

        public const string NODE_CLIENT = "client";

        public const string NODE_ENDPOINT = "endpoint";

        public const string ATTRIBUTES_ADDRESS = "address";

        /// <summary>
        /// Built-in Windows service account names.
        /// </summary>
        public const string SYSTEM_ACCOUNT_LOCALSYSTEM = "LocalSystem";

        public const string SYSTEM_ACCOUNT_NETWORKSERVICE = "NetworkService";

        public const string SYSTEM_ACCOUNT_LOCALSERVICE = "LocalService";

        public const string AddressFamily_InterNetwork = "InterNetwork";

        /// <summary>
        /// Built by compile-time concatenation with HEAT, so renaming HEAT changes this pool name
        /// and also the matching key in PoolNameDictionary.
        /// </summary>
        public const string HEAT_APPSERVER_APPPOOL_NAME = HEAT + "AppServerAppPool";

        public const string SCWStates_KEY_InstalledFeatures = "InstalledFeatures";

        public const string SCWStates_KEY_DSMSericeUrl = "DSMIntegrationUrl";

        public const string SCWStates_KEY_CreatedAdminAccount = "CreatedAdminAccount";

        public const string SCWSatates_PreKey_Main = "main.";

        /// <summary>
        /// Standard HTTPS and HTTP ports.
        /// </summary>
        public const int DefaultSSLPort = 443;

        public const int DefaultHttpPort = 80;

        public const int DefaultIMApplicationPort_HTTP = 8382;

        public const string AttachmentSaveType_Database = "Database";

        public const string AttachmentSaveType_FileSystem = "FileSystem";

        public const string AttachmentSaveType_FILESTREAM = "FILESTREAM";

        public const string AppPoolIndentity_Key_AppServerForReport = "AppServerForReport";

        public const string WebServerEntity_CodeTag_Reporting = "HEATServerForReports";

        public const string NODE_ApplicationConfig = "ApplicationConfig";

        public const string NODE_CACHECONFIGURATION = "CacheConfiguration";

        public const string NODE_ENVIRONMENTVARIABLE = "environmentVariable";

        /// <summary>
        /// Backing field for PoolNameDictionary; null until the first read.
        /// </summary>
        private static Dictionary<string, string> _poolDIC;

        /// <summary>
        /// Built on first access and then returned as the same instance, so a change made by one
        /// caller is seen by every later reader. Keys use the default case-sensitive comparer. Add
        /// would throw on a duplicate key; the six keys here are distinct.
        /// </summary>
        public static Dictionary<string, string> PoolNameDictionary
        {
            get
            {
                if (_poolDIC == null)
                {
                    _poolDIC = new Dictionary<string, string>();
                    _poolDIC.Add("Survey", "BRADALINSurveyAppPool");
                    _poolDIC.Add("BRADALINSurveyProxy", "BRADALINSurveyProxyAppPool");
                    _poolDIC.Add(CommonConst.HEAT, HEAT_APPSERVER_APPPOOL_NAME);
                    _poolDIC.Add("HEATAppSetup", "HEATAppSetupAppPool");
                    _poolDIC.Add("OpsConsole", "OpsConsoleAppPool");
                    _poolDIC.Add("DSMIntegrationService", "DSMIntegrationSeviceAppPool");
                }
                return _poolDIC;
            }
        }
    }
}
