using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Contract;
using ServiceManager.CryptoFactory;
using ServiceManager.Service.Common;
using DataLayer.LinqPad;
using DataLayer.Scripts;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using CentralConfig.Contract;

namespace DataLayer
{
    /// <summary>
    /// Object DataBase
    /// </summary>
    public static partial class ODB
    {
        public const string FrsAdminLogin = "frs.admin";
        public const string FrsAdminEmail = "frs.admin@vendor.example";
        public const string InternalServices = "InternalServices";

        /// <summary>
        /// Map application id to application params.
        /// containing app connection params and session connection params map
        /// </summary>
        private static readonly ConcurrentDictionary<string, AppConnectionParams> AppConnectionsMap =
            new ConcurrentDictionary<string, AppConnectionParams>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Remove current session params
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="sessionId"></param>
        public static void DetachDatabase(string appId, string sessionId)
        {
            AppConnectionParams appConnectionParams;
            if (AppConnectionsMap.TryGetValue(appId ?? "", out appConnectionParams) && appConnectionParams != null)
            {
                SecureConnectionParams sessionConnectionParams;
                appConnectionParams.SessionConnectionsMap.TryRemove(sessionId ?? "", out sessionConnectionParams);
            }
        }

        /// <summary>
        /// Find or create application params object
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="addIfNotExist">Add if not exit to map</param>
        /// <returns>Find or new app cp</returns>
        private static AppConnectionParams GetAppConnectionParams(string appId, bool addIfNotExist)
        {
            if (appId == null) appId = "";

            if (!AppConnectionsMap.ContainsKey(appId) && addIfNotExist) 
                AppConnectionsMap.TryAdd(appId, new AppConnectionParams(appId));
            AppConnectionParams app;
            if(AppConnectionsMap.TryGetValue(appId, out app))
            {
                return app;
            }
            return null;
        }

        /// <summary>
        /// Attach application connection
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="cp"></param>
        /// <param name="encrypted"></param>
        public static void AttachDatabase(string appId, ConnectionParams cp, bool encrypted)
        {
            if (string.IsNullOrEmpty(cp?.ConnectionString)) 
                throw new ArgumentNullException("connectionParams", "ConnectionParams object is required.");
            GetAppConnectionParams(appId, true).AppConnection = new SecureConnectionParams(encrypted, cp);
        }

        /// <summary>
        /// Attach loginid, session connection
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="loginId"></param>
        /// <param name="sessionKey"></param>
        /// <param name="sessionExpire"></param>
        /// <param name="cp"></param>
        /// <param name="checkDBVersion"></param>
        public static void AttachDatabase(string appId, string loginId, string sessionKey, string sessionExpire, ConnectionParams cp, bool checkDBVersion)
        {
            AttachDatabase(appId, string.Empty, cp, checkDBVersion);
        }


        /// <summary>
        /// Attach sessionId connection
        /// </summary>    
        /// <param name="appId"></param>
        /// <param name="sessionId"></param>
        /// <param name="cp"></param>
        public static void AttachDatabase(string appId, string sessionId, ConnectionParams cp, bool checkDBVersion)
        {
            if (string.IsNullOrEmpty(cp?.ConnectionString))
                throw new ArgumentNullException("connectionParams", "ConnectionParams object is required.");
            AppConnectionParams app = GetAppConnectionParams(appId, true);
            SecureConnectionParams securedConnections = new SecureConnectionParams(false, cp);
            app.AppConnection = securedConnections;
            if (!string.IsNullOrEmpty(sessionId))
            {
                app.SessionConnectionsMap[sessionId] = securedConnections;
            }
            if (checkDBVersion)
                MetaDBMaintain.CheckDatabaseVersion(appId, cp);
        }

        /// <summary>
        /// Get application ConnectionParams 
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static ConnectionParams GetConnectionParams(ISessionContext context)
        {
            ConnectionParams cp = GetConnectionParams(context.ApplicationID(), context.SessionId());
            if (cp == null)
            {
                HeatDataContext linqPadContext = context as HeatDataContext;
                if (linqPadContext != null)
                {
                    cp = GetConnectionParams(linqPadContext);
                }
            }
            return cp;
        }

        private static ConnectionParams GetConnectionParams(HeatDataContext context)
        {
            ConnectionParams connectionParams = new ConnectionParams(context.Provider(), context.ConnectionString(), true, context.ApplicationID());
            AppConnectionParams app;
            //Attach if not attached earlier (possible in case of Linq Pad script)
            if (!AppConnectionsMap.TryGetValue(context.ApplicationID(), out app) || !app.SessionConnectionsMap.ContainsKey(context.SessionId()))
            {
                AttachDatabase(context.ApplicationID(), context.SessionId(), connectionParams, false);
            }

            return connectionParams;
        }

        //To seal the record id range upper boundary in case of text ids for a tenant
        public static bool IsUpgradeRecIdEnabled(string tenantId)
        {
            if (string.IsNullOrEmpty(tenantId))
                return false;

            var upgradeRecIdKey = tenantId + "_RecIdUpgrade";
            object cachedValue = HeatCacheController.Cache.GetValue<object>(upgradeRecIdKey);
            if (cachedValue == null)
            {
                try
                {
                    var service = ServiceFactory.GetService<IConfigServiceAPI>();
                    var tenantInfo = service.GetActiveTenants().Where(t => t.TenantUrl == tenantId).FirstOrDefault();
                    var upgradeRecId = tenantInfo.UpgradeRecId;
                    HeatCacheController.Cache.Insert<object>(upgradeRecIdKey, upgradeRecId, new HeatCacheExpirationSetting { Expiration = TimeSpan.FromDays(1) });
                    return upgradeRecId;
                }
                catch (Exception)
                {
                    //need to handle for stability status app when DB application not available
                    return false;
                }
            }
            else
            {
                return Convert.ToBoolean(cachedValue);
            }
        }

        /// <summary>
        /// Get database connection string for an application
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public static ConnectionParams GetConnectionParams(string appId)
        {
            return GetConnectionParams(appId, "");
        }

        /// <summary>
        /// Get database connection for an application and session
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static ConnectionParams GetConnectionParams(string appId, string sessionId)
        {
            AppConnectionParams app;
            SecureConnectionParams securedConnections = null;
            if (AppConnectionsMap.TryGetValue(appId ?? "", out app) && app != null)
            {
                if (string.IsNullOrEmpty(sessionId))
                {
                    securedConnections = app.AppConnection;
                }
                else
                {
                    app.SessionConnectionsMap.TryGetValue(sessionId, out securedConnections);
                }
            }
            if (securedConnections == null) return null;
            return !securedConnections.Encrypted
                ? securedConnections.ConnectionParams.Clone()
                : DecryptConnectionParams(securedConnections.ConnectionParams,
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(string.Join("|", appId, sessionId).ToLowerInvariant())));
        }

        public static bool IsTextFieldValueSilentlyTruncated(ISessionContext context)
        {
            return true;
        }

        /// <summary>
        /// Get application ids list with not expired sessions
        /// </summary>
        /// <returns></returns>
        public static string[] GetAttachedApplicationIds()
        {
            return AppConnectionsMap.Where(kv => !string.IsNullOrEmpty(kv.Key) && kv.Value != null && !kv.Value.SessionConnectionsMap.IsEmpty).Select(kv => kv.Key).ToArray();
        }

        public static string[] GetExpiredSessions(string appId)
        {
            if (string.IsNullOrEmpty(appId)) return new string[0];
            ConnectionParams cp = GetConnectionParams(appId);
            AppConnectionParams acp = cp != null ? GetAppConnectionParams(appId, false) : null;
            return acp != null ? SessionInfo.GetExpiredSessions(cp, acp.SessionConnectionsMap.Keys) : new string[0];
        }

        public static DataModel FindAllById(string objectId, ObjectQuery q)
        {
            return FindAllById(objectId, q, null, false);
        }

        public static DataModel FindAllById(string objectId, ObjectQuery q, Action<Record> fetchAction, bool fetchPureValues, List<string> pureFields = null)
        {
            using (Connection connection = new Connection(q.m_session))
            {
                q.AddWhere(r => r.of[q.FirstTable, q.FirstTable.Table.PrimaryKeyFieldRef] == objectId);
                ODB.FilterFrsAdmin(q);
                q.Connection = connection;
                ScriptUtility.SyncExternalDataIfNeeded(q.m_session, connection, q.FirstTable.Table, objectId);
                return q.Select(r =>
                {
                    if (fetchAction != null) fetchAction(r);
                    return new DataModel(r, fetchPureValues, pureFields);
                }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Get approximate Ticks/1000000 in base 16 to use this timestamp as unique prefix for Ids which will be grouping by create time.
        /// Current timestamp 550000000 base 16 (or for next 23 years unless timestamp digits are increased).
        /// </summary>
        /// <returns></returns>
        public static string TimeStamp()
        {
            return Convert.ToString(DateTime.UtcNow.Ticks / 1000000, 16);
        }

        public static string NewGuid(string tenantId)
        {
            if (ODB.IsUpgradeRecIdEnabled(tenantId))
            {
                return TimeStamp() + Guid.NewGuid().ToString("N");
            }
            else
            {
                return Guid.NewGuid().ToString().Replace("-", "").ToUpper();
            }
        }

        public static string NewGuid()
        {
            return Guid.NewGuid().ToString().Replace("-", "").ToUpper();
        }

        private static System.Security.Cryptography.SymmetricAlgorithm GetAlgorithm(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException(S._S("Empty key is not allowed"));
            System.Security.Cryptography.SymmetricAlgorithm algorithm = Factory.CreateAes();
            //Extend key
            while (key.Length < 48) key += key;
            //use last 48 bytes of key as iv and password
            algorithm.IV = System.Text.Encoding.UTF8.GetBytes(key.ToCharArray(), 0, 16);
            algorithm.Key = System.Text.Encoding.UTF8.GetBytes(key.ToCharArray(), 16, 32);
            return algorithm;
        }

        /// <summary>
        /// Decrypt string with AES algorithm using the specified 256-bit key (use last 48 bytes of key as IV and password). RFC is not used while key extends by self copy if its length is less than 48 bytes.
        /// </summary>
        /// <param name="key">Cryptographic key (a passed string extends by itself if its length is less than 48 bytes)</param>
        /// <param name="s">Base64 stream of bytes representing the crypted string</param>
        /// <returns></returns>
        private static string DecryptString(string key, string s)
        {
            System.Security.Cryptography.SymmetricAlgorithm algorithm = null;
            try
            {
                algorithm = GetAlgorithm(key);
                System.Security.Cryptography.ICryptoTransform decryptor = algorithm.CreateDecryptor();
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream(Convert.FromBase64String(s)))
                using (System.Security.Cryptography.CryptoStream crptStream = new System.Security.Cryptography.CryptoStream(memStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                using (System.IO.StreamReader strReader = new System.IO.StreamReader(crptStream))
                {
                    return strReader.ReadToEnd();
                }
            }
            finally
            {
                #pragma warning disable CS0618
                if (algorithm != null) algorithm.Clear();
                #pragma warning restore CS0618
            }
        }

        private static ConnectionParams DecryptConnectionParams(ConnectionParams cp, string key)
        {
            if (string.IsNullOrEmpty(key)) return cp;
            cp = cp.Clone();
            cp.ConnectionString = DecryptString(key, cp.ConnectionString);
            return cp;
        }

        public static bool IsStagingInstance(ISessionContext session)
        {
            if (session == null)
            {
                throw new Exception(S._S("NULL session context in attachment call"));
            }
            if (session.ApplicationID().ToLower().Contains("_staging"))
            {
                return true;
            }
            return false;
        }

        public static void FilterFrsAdmin(ObjectQuery query, ObjectTable table = null)
        {
            if (!query.IsFilterFrsAdminContext) return;
            table = table ?? query.FirstTable;
            if (query.IdentityStore.Exists)
            {
                if (query.IsContactQuery)
                {
                    query.AddWhere(r => r.of[table, "PrimaryEmail"] != FrsAdminEmail || r.of[table, "PrimaryEmail"] == null);
                }
                else if (query.IsIdentityQuery)
                {
                    query.AddWhere(r => r.of[table, "LoginID"] != ODB.FrsAdminLogin || r.of[table, "LoginID"] == null);
                }
            }
            else if (table.Table.TableRef == "Profile#Employee")
            {
                query.AddWhere(r => r.of[table, "LoginID"] != ODB.FrsAdminLogin || r.of[table, "LoginID"] == null);
            }
        }

        /// <summary>
        /// Class to hold connection params for application connection and for all sessions in order to
        /// speedup access to data avoid of app connection params cloning and decryption.
        /// </summary>
        private sealed class SecureConnectionParams
        {
            public readonly bool Encrypted;
            public readonly ConnectionParams ConnectionParams;

            public SecureConnectionParams(bool encrypted, ConnectionParams connectionParams)
            {
                Encrypted = encrypted;
                ConnectionParams = connectionParams.Clone();
            }
        }

        /// <summary>
        /// ConnectionParams by session state
        /// </summary>
        private sealed class AppConnectionParams
        {
            private readonly string _applicationId;
            public SecureConnectionParams AppConnection;
            public readonly ConcurrentDictionary<string, SecureConnectionParams> SessionConnectionsMap;
            public AppConnectionParams(string applicationId)
            {
                _applicationId = applicationId;
                SessionConnectionsMap = new ConcurrentDictionary<string, SecureConnectionParams>(StringComparer.InvariantCultureIgnoreCase);
            }
        }
    }
}
