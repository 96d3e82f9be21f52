/*
 * Stores, reads, renews and deletes per-session rows in the Frs_ops_session_secondary_key table,
 * and keeps a copy of each session in the HEAT cache keyed by tenant and session id. GenerateNew
 * builds a SecondaryKeyInfo whose Value is an HMAC of login and session id, and whose Hash is an
 * HMAC keyed by that Value over role, revision, build and perks; Insert then writes the row. Get
 * and Select try the cache, then the database, and refill the cache with an entry that lives until
 * the session's expiration. Each single-field update edits a copy and lets UpdateDatabase write
 * the row, bump Version and recache; the new values are copied back only when the write happened.
 * When the table lacks some columns, reads and inserts fall back to the seven core columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using CentralConfig.Contract;
using DataLayer.Logging;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using Newtonsoft.Json;
using ServiceManager.Logging;

namespace DataLayer
{
    /// <summary>
    /// Adding functionality of Satisfying SecondaryKey verification and session validation
    /// </summary>
    [Serializable]
    public class SessionInfo
    {
        #region Fields

        /// <summary>
        /// Shared by every instance and static method for the debug and info messages written on
        /// insert, renew, update and delete.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// Build version that acts as a wildcard: IsBuildVersionValid accepts any build when either
        /// the stored or the requested version equals this value.
        /// </summary>
        public const string NO_BUILD_VERSION = "0";
        /// <summary>
        /// Configuration source read during type initialization. The CacheSessionInfo flag below is
        /// taken from it once, in a static readonly field, so a change to that setting has no
        /// effect until the process restarts.
        /// </summary>
        private static readonly SaaS.Shared.Configuration.IConfigurationProvider _config = SaaS.Shared.Configuration.ConfigurationFactory.GetConfiguration();

        // cryptographically strong random number generator
        private static readonly RandomNumberGenerator s_Random = RandomNumberGenerator.Create();

        /// <summary>
        /// For Turning on and off the cache so we can do things like measure performance...
        /// </summary>
        private static readonly bool IsCacheSessionInfoEnabled =
            Convert.ToBoolean(_config.GetValue("CacheSessionInfo"));

        #endregion

        #region Members

        /// <summary>
        /// Tenant the session belongs to; together with SessionId it forms the cache key and is
        /// used to look up the attached connection parameters on the update and cleanup paths.
        /// </summary>
        public string TenantId { get; set; }
        /// <summary>
        /// User the session was issued to. It is an input to both Value and Hash, so changing it
        /// without recomputing them makes IsValid and IsHashValid return false.
        /// </summary>
        public string LoginId { get; set; }
        /// <summary>
        /// Key of the session row: every query, update and delete here filters on it, while
        /// GetExpiredSessions compares it ignoring case.
        /// </summary>
        public string SessionId { get; set; }
        public string ServerUrl { get; set; }
        /// <summary>
        /// Per-session key material and settings. The constructors never leave it null, and
        /// IsExpired, NeedRenew, the copy constructor and every update method dereference it.
        /// </summary>
        public SecondaryKeyInfo KeyInfo { get; set; }

        #endregion

        #region Ctors

        /// <summary>
        /// Starts with an empty SecondaryKeyInfo so the properties that read KeyInfo do not fail on
        /// a freshly created instance.
        /// </summary>
        public SessionInfo()
        {
            KeyInfo = new SecondaryKeyInfo();
        }

        /// <summary>
        /// Builds a session from its parts. A supplied key info is stored as keyInfo.Clone() rather
        /// than the caller's reference, and null becomes an empty SecondaryKeyInfo.
        /// </summary>
        public SessionInfo(string tenantId, string sessionId, string loginId, SecondaryKeyInfo keyInfo)
        {
            TenantId  = tenantId;
            SessionId = sessionId;
            LoginId   = loginId;
            KeyInfo   = (keyInfo != null) ? keyInfo.Clone() : new SecondaryKeyInfo();
        }

        /// <summary>
        /// Copy constructor used by every update method and by both Get overloads to work on or
        /// hand out a separate instance. A null source throws ArgumentException, and a source whose
        /// KeyInfo is null fails at the Clone call.
        /// </summary>
        public SessionInfo(SessionInfo si)
        {
            if (si == null)
            {
                throw new ArgumentException();
            }
            TenantId  = si.TenantId;
            SessionId = si.SessionId;
            LoginId   = si.LoginId;
            KeyInfo   = si.KeyInfo.Clone();
        }

        #endregion

        #region Properties

        /// <summary>
        /// True once the stored expiration is at or before the current UTC time, so an expiration
        /// equal to now already counts as expired. SelectFromExternal uses it to skip dead
        /// sessions.
        /// </summary>
        public bool IsExpired
        {
            get { return (KeyInfo.Expiration <= DateTime.UtcNow); }
        }

        /// <summary>
        /// True once RenewStart has been reached. Renew moves both RenewStart and Expiration
        /// forward from the same instant.
        /// </summary>
        public bool NeedRenew
        {
            get { return (KeyInfo.RenewStart <= DateTime.UtcNow); }
        }

        #endregion

        #region Methods (public)

        /// <summary>
        /// Returns the given ids that have no row in the session table, compared ignoring case: for
        /// input {A, b, C} with rows a and B, only C comes back. Enumerable.Except also drops
        /// duplicate ids from the input. The whole SessionId column is read, so the cost grows with
        /// the number of stored sessions, not with the number of ids passed.
        /// </summary>
        internal static string[] GetExpiredSessions(ConnectionParams cp, IEnumerable<string> sessionIds)
        {
            using (var conn = new Connection(cp))
            using (var q = new Query())
            {
                q.Connection = conn;
                q.AddTable("Frs_ops_session_secondary_key WITH(NOLOCK)");
                q.AddField("SessionId");
                return sessionIds.Except(from r in q select r.tf[ "SessionId" ].FetchString(),
                                         StringComparer.OrdinalIgnoreCase)
                                 .ToArray();
            }
        }

        /// <summary>
        /// Return the SessionInfo associated with the given session id from the given tenant id
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static SessionInfo Select(string tenantId, string sessionId, ConnectionParams cp = null)
        {
            // Null or empty ids return null before any cache or database access.
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(sessionId))
            {
                return null;
            }

            // Same key string used by Get, ClearCache, UpdateDatabase and GetSessionVersion, so an
            // entry written by one is found by the others.
            var key = HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId).ToString();
            SessionInfo cachedSessionInfo = null;
            if (IsCacheSessionInfoEnabled)
            {
                // A hit returns the cached instance itself, not a copy; Get wraps the result with
                // the copy constructor before handing it out.
                if (HeatCacheController.Cache.TryGetValue(key, out cachedSessionInfo))
                {
                    if (cachedSessionInfo != null)
                    {
                        return cachedSessionInfo;
                    }
                }
            }

            // Without explicit parameters, those attached to this session are tried first, then
            // the tenant's. With neither, the session cannot be read and null is returned.
            if (cp == null)
            {
                // try cached cp first
                cp = ODB.GetConnectionParams(tenantId, sessionId) ?? ODB.GetConnectionParams(tenantId);
                if (cp == null)
                {
                    return null;
                }
            }

            using (var conn = new Connection(cp))
            {
                try
                {
                    // The full column list is tried first. If the table lacks one of those
                    // columns, the exception is caught below and the read is retried with fewer
                    // columns.
                    using (var q = CreateSessionQuery(conn))
                    {
                        // Because sessionId is passed to SelectSession, the result carries the
                        // caller's id string rather than the stored one; with several matching
                        // rows only the first is kept.
                        q.AddWhere(r => (DataValue)r.tf[ "SessionId" ] == sessionId);
                        cachedSessionInfo = SelectSession(q, tenantId, sessionId)
                                            .FirstOrDefault();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception that is not a missing-column error is rethrown unchanged.
                    if (!DDL.IsDbColumnNotFoundException(ex))
                    {
                        throw;
                    }
                    // Fallback read of the seven core columns. The remaining SecondaryKeyInfo
                    // fields stay at their defaults, and SingleOrDefault throws if more than one
                    // row matches.
                    using (var q = new Query { Connection = conn })
                    {
                        q.AddTable("Frs_ops_session_secondary_key WITH(NOLOCK)");
                        q.AddFields("LoginId", "Expiration", "RenewStart", "SecondaryEncryptionKey", "IPCMKey1", "IPCMKey2");
                        q.AddWhere(r => (DataValue)r.tf[ "SessionId" ] == sessionId);
                        cachedSessionInfo = (from r in q
                                             select new SessionInfo(tenantId, sessionId, r.tf[ "LoginId" ].GetString(),
                                                                    new SecondaryKeyInfo
                                                                    {
                                                                        Expiration =
                                                                            new DateTime(
                                                                                r.tf[ "Expiration" ].FetchLong().Value,
                                                                                DateTimeKind.Utc),
                                                                        RenewStart =
                                                                            new DateTime(
                                                                                r.tf[ "RenewStart" ].FetchLong().Value,
                                                                                DateTimeKind.Utc),
                                                                        Value = r.tf[ "SecondaryEncryptionKey" ].FetchString(),
                                                                        IPCMKey1 = r.tf[ "IPCMKey1" ].FetchString(),
                                                                        IPCMKey2 = r.tf[ "IPCMKey2" ].FetchString(),

                                                                    })
                                            ).SingleOrDefault();
                    }
                }
            }

            // Only a found row with key info is cached, with a lifetime equal to the time left
            // until its expiration; an expiration 20 minutes ahead gives a 20-minute entry. A miss
            // leaves the cache untouched.
            if (IsCacheSessionInfoEnabled)
            {
                if (cachedSessionInfo != null && cachedSessionInfo.KeyInfo != null)
                {
                    HeatCacheController.Cache.Insert(key, cachedSessionInfo, new DefaultCacheConfiguration
                    {
                        Expiration = cachedSessionInfo.KeyInfo.Expiration - DateTime.UtcNow
                    });
                }
            }

            return cachedSessionInfo;
        }

        /// <summary>
        /// Return the SessionInfo from any tenant where the given ssoSessionId exists
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="ssoSessionId"></param>
        /// <param name="roleId"></param>
        /// <param name="cp"></param>
        /// <returns></returns>
        public static SessionInfo SelectFromExternal(string tenantId, string ssoSessionId, string roleId, ConnectionParams cp)
        {
            // Looks up sessions by SsoSessionIndex, optionally narrowed to one role, in the
            // database given by cp; the cache is not consulted.
            using (var conn = new Connection(cp))
            using (var q = CreateSessionQuery(conn))
            {
                // SessionId is added to the standard column list because SelectSession reads the
                // id from each row when no id is passed to it.
                q.AddField("SessionId");
                q.AddWhere(r => (DataValue)r.tf[ "SsoSessionIndex" ] == ssoSessionId);
                if (!String.IsNullOrEmpty(roleId))
                    q.AddWhere(r => (DataValue)r.tf["Role"] == roleId);

                // Reverse followed by FirstOrDefault picks the last non-expired session in the
                // order the query returns rows. If every match is expired, or none exists, the
                // result is null.
                return SelectSession(q, tenantId).Reverse().FirstOrDefault(s => !s.IsExpired);
            }
        }

        /// <summary>
        /// Builds a new in-memory session with freshly generated key material; nothing reaches the
        /// database until Insert or InsertNoending runs. GetHash throws ArgumentException when the
        /// tenant's primary key is empty and the login is not one of the two built-in ids.
        /// </summary>
        public static SessionInfo GenerateNew(string tenantId, string loginId, string sessionId, TenantSecondaryKeyParams secondaryKeyParams,  string buildVersion, string role, bool isAnonymous, bool isTempPassword, int version)
        {
            return new SessionInfo(tenantId, sessionId, loginId,
                CreateSecondaryKeyInfo(loginId, sessionId, secondaryKeyParams, buildVersion, role, isAnonymous,
                                       isTempPassword, version));
        }

        /// <summary>
        /// Removes the cached entry for this tenant and session. It is called after Renew writes
        /// and after each successful delete, so Select does not keep serving a stale or removed
        /// session.
        /// </summary>
        public static void ClearCache(string tenantId, string sessionId)
        {
            HeatCacheController.Cache.DeleteSuppressNotification(HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId));
        }

        /// <summary>
        /// Recomputes only Value, the HMAC of login and session id under the tenant key, and
        /// compares it with the stored one; the other arguments passed to CreateSecondaryKeyInfo do
        /// not influence Value. The fresh IPCM keys and hash it also creates are discarded.
        /// </summary>
        public bool IsValid(TenantSecondaryKeyParams secondaryKeyParams)
        {
            return CreateSecondaryKeyInfo(LoginId, SessionId, secondaryKeyParams, "", null, false, false, 0).Value == KeyInfo.Value;
        }

        /// <summary>
        /// Returns the session's Version, or -1 when none is found. With caching enabled and an
        /// entry present, the cached version is returned without touching the database, which is
        /// why Renew clears the cache after writing. Otherwise the row is queried through the
        /// caller's connection, and if several rows match, the last one read wins.
        /// </summary>
        public static int GetSessionVersion(string tenantId, string sessionId, IConnection conn)
        {
            string key = HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId).ToString();
            int version = -1;
            SessionInfo cachedSessionInfo;
            // A cache entry that exists but holds null yields -1 without falling back to the
            // database.
            if (IsCacheSessionInfoEnabled && HeatCacheController.Cache.TryGetValue(key, out cachedSessionInfo))
            {
                try
                {
                    if (cachedSessionInfo != null)
                    {
                        version = cachedSessionInfo.KeyInfo.Version;
                    }
                }
                catch (Exception ex)
                {
                    if (!DDL.IsDbColumnNotFoundException(ex))
                    {
                        throw;
                    }
                }
            }
            else
            {
                // Runs on the connection passed in, so Renew and UpdateDatabase read the version
                // on the same connection they then update through.
                using (var q = new Query { Connection = conn })
                {
                    q.AddTable("Frs_ops_session_secondary_key WITH(NOLOCK)");
                    q.AddField("Version");
                    q.AddWhere(r => (DataValue)r.tf["SessionId"] == sessionId);

                    try
                    {
                        foreach (var record in q)
                        {
                            version = record.tf["Version"].FetchInt().Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A table without the Version column leaves version at -1. UpdateDatabase
                        // then skips its write, and Renew leaves Version unchanged.
                        if (!DDL.IsDbColumnNotFoundException(ex))
                        {
                            throw;
                        }
                    }
                }
            }
            return version;
        }

        /// <summary>
        /// Moves Expiration and RenewStart forward from one captured UTC instant, writes both as
        /// ticks, bumps Version when there is one, and drops the cache entry so the next read
        /// reloads the row. For a 30-minute expiration and a 20-minute renew timeout at 10:00, the
        /// row gets 10:30 and 10:20.
        /// </summary>
        public void Renew(TimeSpan expirationTimeout, TimeSpan renewTimeout, ConnectionParams cp)
        {
            // Capturing now once keeps both new times relative to the same instant.
            DateTime now = DateTime.UtcNow;
            KeyInfo.Expiration = now.Add(expirationTimeout);
            KeyInfo.RenewStart = now.Add(renewTimeout);

            using (var conn = new Connection(cp))
            using (var u = new Update("Frs_ops_session_secondary_key") { Connection = conn })
            {
                // Read before the update so the stored Version becomes one higher. With a cached
                // entry present, this is the cached version.
                int version = GetSessionVersion(TenantId, SessionId, conn) ;
                u.AddWhere(r => (DataValue)r.tf[ "SessionId" ] == SessionId);
                u.Values.Add("Expiration", KeyInfo.Expiration.Ticks);
                u.Values.Add("RenewStart", KeyInfo.RenewStart.Ticks);
                // A missing or non-positive version is left as it is.
                if (version > 0)
                {
                    u.Values.Add("Version", version + 1);
                }
                // The update runs whether or not a row matches SessionId; the in-memory times have
                // already been changed either way.
                u.Execute();

                // Clearing after the write keeps Select and GetSessionVersion from serving the old
                // Expiration and Version from the cache.
                ClearCache(TenantId, SessionId);

                _logger.LogDebug(ErrorCode.GenericInfo.ToString(), SubSystemID.DataLayer,
                                 LoggingContext.FromParameters(conn.ApplicationID, LoginId, null, SessionId),
                                 string.Format(
                                     "Renewed session {0} for user {1}: new expiration is {2} and new renew time is {3}",
                                     SessionId, LoginId, new DateTime(KeyInfo.Expiration.Ticks),
                                     new DateTime(KeyInfo.RenewStart.Ticks)));

                // The in-memory Version is bumped only after the write, matching the value stored.
                if (version > 0)
                {
                    KeyInfo.Version = version + 1;
                }
            }
        }

        /// <summary>
        /// Changes role and self-service flag on a copy, so a skipped or failed write leaves this
        /// instance untouched. On success the new values, the recomputed Hash and the bumped
        /// Version are copied back. Role is a hash input, so Hash changes with it.
        /// </summary>
        public void ChangeRole(string newRole, bool isSelfService, ConnectionParams cp = null)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.Role = newRole;
            mod.KeyInfo.IsSelfService = isSelfService;
            if (mod.UpdateDatabase(eField.Role | eField.IsSelfService, cp))
            {
                KeyInfo.Role = mod.KeyInfo.Role;
                KeyInfo.IsSelfService = mod.KeyInfo.IsSelfService;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
                _logger.LogInfo(ErrorCode.GenericInfo.ToString(), SubSystemID.DataLayer,
                                 LoggingContext.FromParameters(TenantId, LoginId, null, SessionId),
                                 "Changed role for session " + SessionId + " for user " + LoginId + ": new role is " + newRole);
            }
        }

        /// <summary>
        /// Like the other overload, but also stores perks, which are a hash input too. No
        /// parameters are passed, so UpdateDatabase uses those attached to the session and throws
        /// InvalidOperationException if none are attached.
        /// </summary>
        public void ChangeRole(string newRole, bool isSelfService, SessionPerks perks)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.Role = newRole;
            mod.KeyInfo.IsSelfService = isSelfService;
            mod.KeyInfo.Perks = (int) perks;
            if (mod.UpdateDatabase(eField.Role | eField.Perks | eField.IsSelfService))
            {
                KeyInfo.Role = mod.KeyInfo.Role;
                KeyInfo.IsSelfService = mod.KeyInfo.IsSelfService;
                KeyInfo.Perks = mod.KeyInfo.Perks;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
                _logger.LogInfo(ErrorCode.GenericInfo.ToString(), SubSystemID.DataLayer,
                                 LoggingContext.FromParameters(TenantId, LoginId, null, SessionId),
                                 "Changed role for session " + SessionId + " for user " + LoginId + ": new role is " + newRole);
            }
        }

        /// <summary>
        /// Updates only Perks. This instance changes only when UpdateDatabase reports that the row
        /// was written.
        /// </summary>
        public void UpdatePerks(SessionPerks perks)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.Perks = (int) perks;
            if (mod.UpdateDatabase(eField.Perks))
            {
                KeyInfo.Perks = mod.KeyInfo.Perks;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// Updates TZOffset alone. The offset is not a hash input, but Hash is still recomputed and
        /// copied back.
        /// </summary>
        public void UpdateTZOffset(int tzOffset)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.TZOffset = tzOffset;
            if (mod.UpdateDatabase(eField.TZOffset))
            {
                KeyInfo.TZOffset = mod.KeyInfo.TZOffset;
                KeyInfo.Hash     = mod.KeyInfo.Hash;
                KeyInfo.Version  = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// Writes the timezone name alone. An empty name is replaced inside UpdateDatabase by
        /// "Etc/UTC" when the current offset is 0 and by an empty string otherwise, and that
        /// replacement is what gets copied back.
        /// </summary>
        public void UpdateTimezone(string name)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.Timezone = name;
            if (mod.UpdateDatabase(eField.Timezone))
            {
                KeyInfo.Timezone = mod.KeyInfo.Timezone;
                KeyInfo.Hash     = mod.KeyInfo.Hash;
                KeyInfo.Version  = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// The offset is set before the name so an empty name is resolved against the new offset: a
        /// null name with offset 0 stores Etc/UTC, and with offset 60 it stores an empty string.
        /// </summary>
        public void UpdateTimezone(string name, int tzOffset)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.TZOffset = tzOffset;
            mod.KeyInfo.Timezone = name;
            if (mod.UpdateDatabase(eField.TZOffset | eField.Timezone))
            {
                KeyInfo.TZOffset = mod.KeyInfo.TZOffset;
                KeyInfo.Timezone = mod.KeyInfo.Timezone;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// Updates only SsoLoginId, which is not a hash input, using the same copy, write and apply
        /// steps.
        /// </summary>
        public void UpdateSsoLoginId(string name)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.SsoLoginId = name;
            if (mod.UpdateDatabase(eField.SsoLoginId))
            {
                KeyInfo.SsoLoginId = mod.KeyInfo.SsoLoginId;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// Updates only AuthProviderName, using the same copy, write and apply steps.
        /// </summary>
        public void UpdateAuthProviderName(string name)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.AuthProviderName = name;
            if (mod.UpdateDatabase(eField.AuthProviderName))
            {
                KeyInfo.AuthProviderName = mod.KeyInfo.AuthProviderName;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// Updates only IsAnonymous; the hash does not cover this flag.
        /// </summary>
        public void UpdateAnonymous(bool isAnonymous)
        {
            var mod = new SessionInfo(this);
            mod.KeyInfo.IsAnonymous = isAnonymous;
            if (mod.UpdateDatabase(eField.IsAnonymous))
            {
                KeyInfo.IsAnonymous = mod.KeyInfo.IsAnonymous;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// Update all properties not just isAnonymous property
        /// </summary>
        /// <param name="tzName"></param>
        /// <param name="tzOffset"></param>
        /// <param name="isAnonymous"></param>
        /// <param name="ssoLoginname"></param>
        /// <param name="authProviderName"></param>
        /// <param name="ssoSessionIndex"></param>
        public void Update(string tzName, int tzOffset, bool isAnonymous, string ssoLoginname, string authProviderName, string ssoSessionIndex)
        {
            // All six values are set on the copy. SsoSessionIndex is written to the database only
            // when it is non-empty, so an empty value leaves the stored column as it was.
            var mod = new SessionInfo(this);
            mod.KeyInfo.TZOffset = tzOffset;
            mod.KeyInfo.Timezone = tzName;
            mod.KeyInfo.IsAnonymous = isAnonymous;
            mod.KeyInfo.SsoLoginId = ssoLoginname;
            mod.KeyInfo.AuthProviderName = authProviderName;
            mod.KeyInfo.SsoSessionIndex = ssoSessionIndex;

            eField fields = eField.TZOffset | eField.Timezone | eField.IsAnonymous | eField.SsoLoginId | eField.AuthProviderName;
            if (!string.IsNullOrEmpty(ssoSessionIndex))
            {
                fields |= eField.SsoSessionIndex;
            }
            // On success, every field set above plus Hash and Version are copied back to this
            // instance.
            if (mod.UpdateDatabase(fields))
            {
                KeyInfo.TZOffset = mod.KeyInfo.TZOffset;
                KeyInfo.Timezone = mod.KeyInfo.Timezone;
                KeyInfo.IsAnonymous = mod.KeyInfo.IsAnonymous;
                KeyInfo.SsoLoginId = mod.KeyInfo.SsoLoginId;
                KeyInfo.AuthProviderName = mod.KeyInfo.AuthProviderName;
                KeyInfo.SsoSessionIndex = mod.KeyInfo.SsoSessionIndex;
                KeyInfo.Hash = mod.KeyInfo.Hash;
                KeyInfo.Version = mod.KeyInfo.Version;
            }
        }

        /// <summary>
        /// Attaches cp to this session with false as the last argument, where Get passes its
        /// checkDbVersion. Later lookups by session id, as in Get(tenantId, sessionId) and
        /// UpdateDatabase, can then find these parameters.
        /// </summary>
        public static void InitDarConnectionParam(string tenantId, string sessionId, ConnectionParams cp)
        {
            ODB.AttachDatabase(tenantId, sessionId, cp, false);
        }

        /// <summary>
        ///     Return the SessionInfo associated with the given session id from the given tenant id
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static SessionInfo Get(string tenantId, string sessionId, ConnectionParams cp, bool checkDbVersion = true)
        {
            // Whitespace-only ids are rejected here, while Select rejects only null or empty ones.
            if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return null;
            }

            // Both branches read through Select, attach cp to the session and recache. The only
            // difference is that this branch clears the cache entry when the session is not found.
            if (IsCacheSessionInfoEnabled)
            {
                string key = HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId).ToString();
                // Select may return the cached instance itself. Reinserting it resets the entry's
                // lifetime to the time left until expiration.
                SessionInfo dbSessionInfo = Select(tenantId, sessionId, cp);
                if (dbSessionInfo != null)
                {
                    // Attaching happens before returning, so later lookups by session id find cp.
                    ODB.AttachDatabase(tenantId, sessionId, cp, checkDbVersion);
                    HeatCacheController.Cache.Insert(key, dbSessionInfo,
                                                     new DefaultCacheConfiguration
                                                     {
                                                         Expiration =
                                                             dbSessionInfo.KeyInfo.Expiration - DateTime.UtcNow
                                                     });
                    // A new instance built by the copy constructor is returned rather than the one
                    // just placed in the cache.
                    return new SessionInfo(dbSessionInfo);
                }
                else
                {
                    // A session that cannot be found also has any cached entry removed.
                    ClearCache(tenantId, sessionId); 
                    return null;
                }
            }
            else
            {
                // The cache is written even with CacheSessionInfo off. Select then skips reading
                // it, but Get(tenantId, sessionId) still reads it.
                string key = HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId).ToString();

                var dbSessionInfo = Select(tenantId, sessionId, cp);

                if (dbSessionInfo != null)
                {
                    ODB.AttachDatabase(tenantId, sessionId, cp, checkDbVersion);

                    HeatCacheController.Cache.Insert(key, dbSessionInfo,
                                                     new DefaultCacheConfiguration
                                                     {
                                                         Expiration =
                                                             dbSessionInfo.KeyInfo.Expiration - DateTime.UtcNow
                                                     });
                    return new SessionInfo(dbSessionInfo);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// This method does not use the ConnectionParams to get tenant data. Mainly used when fetching data from Cache
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static SessionInfo Get(string tenantId, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return null;
            }

            string key = HeatCacheKeyFactory.GetUserSessionKey(tenantId, sessionId).ToString();
            // The cache is read here whatever the CacheSessionInfo setting; a hit returns a copy
            // without touching the database.
            SessionInfo sessionInfo = HeatCacheController.Cache.GetValue<SessionInfo>(key);

            if (sessionInfo != null)
            {
                return new SessionInfo(sessionInfo);
            }

            // On a miss, only parameters attached to this session are used. The tenant-wide
            // fallback in Select is not reached, because cp is non-null when Get is called with
            // it, so an unattached session returns null.
            ConnectionParams cp = ODB.GetConnectionParams(tenantId, sessionId);

            if (cp != null)
            {
                // Delegates with checkDbVersion left at its default of true.
                return Get(tenantId, sessionId, cp); 
            }

            return null;
        }

        /// <summary>
        /// Opens a connection for the insert and disposes it afterwards; Expiration and RenewStart
        /// are written from KeyInfo.
        /// </summary>
        public void Insert(ConnectionParams cp)
        {
            using (var conn = new Connection(cp))
            {
                Insert(conn);
            }
        }

        /// <summary>
        /// Stores DateTime.MaxValue ticks as Expiration and RenewStart, so CleanUpExpiredRecords
        /// never removes the row; the in-memory KeyInfo keeps its own times.
        /// </summary>
        public void InsertNoending(ConnectionParams cp)
        {
            using (var conn = new Connection(cp))
            {
                Insert(conn, true);
            }
        }

        /// <summary>
        /// Clean up any expired session records from the database
        /// </summary>
        /// <param name="tenantId"></param>
        public static IEnumerable<SessionInfo> CleanUpExpiredRecords(string tenantId, ConnectionParams cp)
        {
            // Finds sessions whose Expiration ticks are at or before one captured cutoff and logs
            // each one. It then deletes their blob rows in batches, clears their cache entries,
            // and deletes the session rows with the same cutoff. The returned sessions carry only
            // id, login and expiration.
            using (var conn = new Connection(cp))
            {
                var logCtx = ConnectionLoggingContext.Get(conn);
                // One cutoff for both the select and the delete keeps the two predicates
                // identical.
                long utcNowTicks = DateTime.UtcNow.Ticks;
                // ToList materializes the rows so they can be enumerated several times after the
                // query is gone.
                var expiredSessions = SelectAllExpired(tenantId, utcNowTicks, conn).ToList();
                if (expiredSessions.Any())
                {
                    foreach (var sessionInfo in expiredSessions)
                    {
                        _logger.LogDebug(ErrorCode.GenericInfo.ToString(), SubSystemID.DataLayer, logCtx,
                                         $"Session {sessionInfo.SessionId} has expired at {sessionInfo.KeyInfo.Expiration}");
                    }

                    var expiredSessionIds = expiredSessions.Select(r => r.SessionId).ToList();

                    // delete any blob records associated with this session
                    // SQL Server stored procedure fails for more than 1000 parameters so batch up the sessions id to delete
                    var idsToDelete = new List<string>(500);

                    // Worked example: 1,203 expired ids delete blobs in two calls of 500 inside
                    // the loop, and the remaining 203 in the call after it.
                    foreach (var id in expiredSessionIds)
                    {
                        if (idsToDelete.Count < 500)
                        {
                            idsToDelete.Add(id);
                        }

                        if (idsToDelete.Count == 500)
                        {
                            DeleteTempBlobs(conn, idsToDelete);
                            idsToDelete.Clear();
                        }

                        // Each session's cache entry is removed before its session row is deleted.
                        ClearCache(tenantId, id);
                    }

                    // Flushes the final partial batch; with exactly 500 or 1,000 ids nothing is
                    // left over here.
                    if (idsToDelete.Any())
                    {
                        DeleteTempBlobs(conn, idsToDelete);
                    }

                    // Deletes by the expiration predicate in one statement rather than by id list,
                    // so the 500-id batching is not needed here.
                    DeleteSessionRecords(tenantId, r => (DataValue)r.tf[ "Expiration" ] <= utcNowTicks, conn);
                }
                // Returned after the connection is disposed; the list no longer depends on the
                // query.
                return expiredSessions;
            }
        }

        /// <summary>
        /// Deletes one session's row using the tenant's connection parameters. The cache entry is
        /// cleared only when a row was actually removed.
        /// </summary>
        public static bool CleanUpSessionRecord(string tenantId, string sessionId)
        {
            if (DeleteSessionRecords(tenantId, r => (DataValue)r.tf[ "SessionId" ] == sessionId,
                                     ODB.GetConnectionParams(tenantId)))
            {
                ClearCache(tenantId, sessionId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same as the overload above, but with the caller's connection parameters.
        /// </summary>
        public static bool CleanUpSessionRecord(string tenantId, string sessionId, ConnectionParams cp)
        {
            if (DeleteSessionRecords(tenantId, r => (DataValue)r.tf[ "SessionId" ] == sessionId,  cp))
            {
                ClearCache(tenantId, sessionId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the session only while it is still live, with Expiration at or after now. An
        /// expired or missing session returns false and its cache entry is left in place.
        /// </summary>
        public static bool TerminateSession(string tenantId, string sessionId, ConnectionParams cp)
        {
            long now = DateTime.UtcNow.Ticks;
            if (DeleteSessionRecords(tenantId,
                                     r =>
                                     (DataValue)r.tf[ "SessionId" ] == sessionId
                                     && (DataValue)r.tf[ "Expiration" ] >= now,
                                     cp))
            {
                ClearCache(tenantId, sessionId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The key includes Version, so each successful update yields a different key for the same
        /// session.
        /// </summary>
        public SessionKey GetSessionKey()
        {
            return new SessionKey(TenantId, SessionId, KeyInfo.Version);
        }

        /// <summary>
        /// Recomputes the hash from LoginId, SessionId and the current KeyInfo and compares it with
        /// the stored one. A change to Value, Role, DBRevision, BuildVersion or Perks that did not
        /// go through UpdateDatabase makes this false.
        /// </summary>
        public bool IsHashValid()
        {
            return KeyInfo.Hash == GetHash(LoginId, SessionId, KeyInfo);
        }

        /// <summary>
        /// An exact match with the expected revision passes. Otherwise, revisions at or below 660
        /// fail, a tenant revision of -1 fails, and anything at or above the tenant's meta revision
        /// passes. For example, stored 700, expected 710 and tenant 690 gives true.
        /// </summary>
        public bool IsDbVersionValid()
        {
            if (KeyInfo.DBRevision == MetaDBMaintain.ExpectedDBRevision())
            {
                return true;
            }
            if (KeyInfo.DBRevision <= 660)
            {
                return false;
            }
            int metaRevision = TenantUtility.GetMetaRevision(TenantId);
            if (metaRevision == -1)
            {
                return false;
            }
            return KeyInfo.DBRevision >= metaRevision;
        }

        /// <summary>
        /// A stored or requested value equal to NO_BUILD_VERSION passes; otherwise the two strings
        /// must match exactly, including case.
        /// </summary>
        public bool IsBuildVersionValid(string buildVersion)
        {
            if (KeyInfo.BuildVersion == NO_BUILD_VERSION)
            {
                return true;
            }
            if (buildVersion == NO_BUILD_VERSION)
            {
                return true;
            }
            return KeyInfo.BuildVersion == buildVersion;
        }

        /// <summary>
        /// GetStaticHash needs a revision above zero and a non-empty build version stored in
        /// KeyInfo.
        /// </summary>
        public bool IsStaticHashAvailable()
        {
            return KeyInfo.DBRevision > 0 && !string.IsNullOrEmpty(KeyInfo.BuildVersion);
        }

        /// <summary>
        /// Keys the HMAC with SessionId, an underscore and BuildVersion, and hashes tenant, login,
        /// session, revision, build, perks and the temp-password flag ("True" or "False") joined by
        /// '|'. For session s1 and build 7 the key is s1_7.
        /// </summary>
        public string GetStaticHash()
        {
            return GetHash(SessionId + "_" + KeyInfo.BuildVersion, TenantId, LoginId, SessionId, KeyInfo.DBRevision.ToString(CultureInfo.InvariantCulture), KeyInfo.BuildVersion, KeyInfo.Perks.ToString(CultureInfo.InvariantCulture), KeyInfo.IsTempPassword.ToString());
        }

        /// <summary>
        /// HMAC-SHA1 of the values joined by '|', with both key and data encoded as UTF-8, returned
        /// as Base64. The 20-byte digest always gives 28 characters. Null entries join as empty
        /// strings, and argument order matters because it changes the joined text.
        /// </summary>
        public static string GetHash(string encryptionKey, params string[] value)
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentException(S._S("encryptionKey can't be null/empty."));
            }
            if (value == null || value.Length == 0)
            {
                throw new ArgumentException(S._S("Hash: Value is null/empty."));
            }
            string concat = string.Join("|", value);
            // With n values the join holds n-1 separators, so a length of n-1 means every value
            // was null or empty: three empty values give "||", length 2.
            if (concat.Length == value.Length - 1) // separators only?
            {
                throw new ArgumentException(S._S("Hash: Value is null/empty."));
            }
            var hmacsha1 = new HMACSHA1(Encoding.UTF8.GetBytes(encryptionKey));
            string hash = Convert.ToBase64String(hmacsha1.ComputeHash(Encoding.UTF8.GetBytes(concat)));
            hmacsha1.Dispose();
            return hash;
        }

        /// <summary>
        /// Builds an id by joining a non-negative random 31-bit number, the current UTC ticks and
        /// the login with '|', then taking HMAC-SHA1 under encryptionKey. The 20-byte digest is
        /// Base32 encoded into 32 characters.
        /// </summary>
        public static string GenerateId(string encryptionKey, string loginId)
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentException(S._S("encryptionKey can't be null/empty."));
            }
            if (string.IsNullOrEmpty(loginId))
            {
                throw new ArgumentException(S._S("LoginId can't be null/empty."));
            }
            var randomBytes = new byte[4];
            s_Random.GetBytes(randomBytes);
            // Masking with int.MaxValue clears the sign bit, so the random part is never negative.
            string seed = string.Join("|", (BitConverter.ToInt32(randomBytes, 0) & int.MaxValue).ToString(CultureInfo.InvariantCulture), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture), loginId);
            var hmacsha1 = new HMACSHA1(Encoding.UTF8.GetBytes(encryptionKey));
            string result = ToBase32String(hmacsha1.ComputeHash(Encoding.UTF8.GetBytes(seed)));
            hmacsha1.Dispose();
            return result;
        }

        #endregion

        #region Methods (private)


        /// <summary>
        /// Maps every row of a session query to a SessionInfo with all key fields. The query must
        /// include every column read here, which CreateSessionQuery supplies, plus SessionId when
        /// sessionId is null. ToArray runs the query immediately, so the result remains usable
        /// after the query and connection are disposed.
        /// </summary>
        private static IEnumerable<SessionInfo> SelectSession(Query q, string tenantId, string sessionId = null)
        {
            return (from r in q
                    select new SessionInfo(tenantId, sessionId ?? r.tf[ "SessionId" ].FetchString(), r.tf[ "LoginId" ].GetString(),
                                           new SecondaryKeyInfo
                                           {
                                              Expiration = new DateTime(r.tf[ "Expiration" ].FetchLong().Value, DateTimeKind.Utc),
                                              RenewStart = new DateTime(r.tf[ "RenewStart" ].FetchLong().Value, DateTimeKind.Utc),
                                              Value = r.tf[ "SecondaryEncryptionKey" ].FetchString(),
                                              IPCMKey1 = r.tf[ "IPCMKey1" ].FetchString(),
                                              IPCMKey2 = r.tf[ "IPCMKey2" ].FetchString(),
                                              DBRevision = r.tf[ "DBRevision" ].FetchInt().Value,
                                              BuildVersion = r.tf[ "BuildVersion" ].FetchString(),
                                              TZOffset = r.tf[ "TZOffset" ].FetchInt().Value,
                                              Timezone = r.tf[ "Timezone" ].FetchString(),
                                              Role = r.tf[ "Role" ].FetchString(),
                                              Perks = r.tf[ "Perks" ].FetchInt().Value,
                                              IsAnonymous = r.tf[ "IsAnonymous" ].FetchBool().Value,
                                              IsSelfService = r.tf[ "IsSelfService" ].FetchBool().Value,
                                              SsoLoginId = r.tf[ "SsoLoginId" ].FetchString(),
                                              AuthProviderName = r.tf[ "AuthProviderName" ].FetchString(),
                                              SsoSessionIndex = r.tf[ "SsoSessionIndex" ].FetchString(),
                                              IsTempPassword = r.tf[ "IsTempPassword" ].FetchBool().Value,
                                              Version = r.tf[ "Version" ].FetchInt().Value,
                                              Hash = r.tf[ "Hash" ].FetchString() 
                                           }))
                .ToArray();
        }

        /// <summary>
        /// Returns an undisposed query on the session table with the full column list; the caller
        /// owns it and adds its own filters. The NOLOCK hint lets SQL Server read rows without
        /// taking shared locks.
        /// </summary>
        private static Query CreateSessionQuery(IConnection conn)
        {
            var q = new Query();
            {
                q.Connection = conn;
                q.AddTable("Frs_ops_session_secondary_key WITH(NOLOCK)");
                q.AddFields("LoginId", "Expiration", "RenewStart", "SecondaryEncryptionKey", "IPCMKey1", "IPCMKey2",
                            "DBRevision", "BuildVersion", "TZOffset", "Timezone", "Role", "Perks", 
                            "IsAnonymous", "IsSelfService", "SsoLoginId", "AuthProviderName", "SsoSessionIndex", 
                            "IsTempPassword", "Version", "Hash");
                return q;
            }
        }

        /// <summary>
        /// Reads only id, login and expiration for rows at or before the cutoff, so each resulting
        /// KeyInfo has every other field at its default. ToList runs the query before it is
        /// disposed.
        /// </summary>
        private static IEnumerable<SessionInfo> SelectAllExpired(string tenantId, long utcNowTicks, IConnection conn)
        {
            using (var q = new Query())
            {
                q.AddTable("Frs_ops_session_secondary_key WITH(NOLOCK)");
                q.AddFields("SessionId", "LoginId", "Expiration");
                q.AddWhere(r => (DataValue)r.tf[ "Expiration" ] <= utcNowTicks);
                q.Connection = conn;
                return (from r in q
                       select
                           new SessionInfo(tenantId, r.tf[ "SessionId" ].GetString(), r.tf[ "LoginId" ].GetString(),
                                           new SecondaryKeyInfo
                                           {
                                               Expiration = new DateTime(r.tf[ "Expiration" ].FetchLong().Value, DateTimeKind.Utc)
                                           })).ToList();
            }
        }

        /// <summary>
        /// Writes the flagged fields plus a fresh Hash and Version+1 for this session, then caches
        /// a copy of this instance with the new version. Parameters come from cp or from those
        /// attached to the session; with neither, it throws InvalidOperationException. When no
        /// positive version can be read, nothing is written and it returns false, though Hash on
        /// this instance is already recomputed.
        /// </summary>
        private bool UpdateDatabase(eField fields, ConnectionParams cp = null)
        {
            var connParams = cp ?? ODB.GetConnectionParams(TenantId, SessionId);

            if (connParams == null)
            {
                throw new InvalidOperationException(
                    S._S("Provide connection info or verify session is valid."));
            }

            // Recomputed before writing so the stored Hash matches the values being stored.
            KeyInfo.Hash = GetHash(LoginId, SessionId, KeyInfo);
            
            using (var conn = new Connection(connParams))
            {
                // This version may come from the cache; see GetSessionVersion.
                int version = GetSessionVersion(TenantId, SessionId, conn);

                if (version > 0)
                {
                    using (var u = new Update("Frs_ops_session_secondary_key") { Connection = conn })
                    {
                        u.AddWhere(r => (DataValue)r.tf[ "SessionId" ] == SessionId);
                        // Each flag adds one column. Flags with no branch here, such as DBRevision
                        // or BuildVersion, add nothing.
                        if ((fields & eField.TZOffset) != 0)
                            {u.Values.Add("TZOffset", KeyInfo.TZOffset);}
                        if ((fields & eField.Timezone) != 0)
                        {
                            if (string.IsNullOrEmpty(KeyInfo.Timezone))
                            {
                                // The empty timezone is normalized on this instance itself, so the
                                // normalized value is both written and copied back by the caller.
                                KeyInfo.Timezone = KeyInfo.TZOffset == 0 ? "Etc/UTC" : "";
                            }

                            u.Values.Add("Timezone", KeyInfo.Timezone);
                        }
                        if ((fields & eField.Role) != 0)
                            {u.Values.Add("Role", KeyInfo.Role ?? "");}
                        if ((fields & eField.Perks) != 0)
                            {u.Values.Add("Perks", KeyInfo.Perks);}
                        if ((fields & eField.IsAnonymous) != 0)
                            {u.Values.Add("IsAnonymous", KeyInfo.IsAnonymous);}
                        if ((fields & eField.IsSelfService) != 0)
                            {u.Values.Add("IsSelfService", KeyInfo.IsSelfService);}
                        if ((fields & eField.SsoLoginId) != 0)
                            {u.Values.Add("SsoLoginId", KeyInfo.SsoLoginId);}
                        if ((fields & eField.AuthProviderName) != 0)
                            {u.Values.Add("AuthProviderName", KeyInfo.AuthProviderName);}
                        if ((fields & eField.SsoSessionIndex) != 0)
                            { u.Values.Add("SsoSessionIndex", KeyInfo.SsoSessionIndex);}
                        // Hash and Version are written on every update, whatever flags are set.
                        u.Values.Add("Hash", KeyInfo.Hash);
                        u.Values.Add("Version", version + 1);

                        u.Execute();
                    }

                    // Set only after Execute, so an exception from the update leaves Version
                    // unchanged.
                    KeyInfo.Version = version + 1;

                    // A separate copy is cached, with a lifetime equal to the time left until
                    // expiration.
                    var sessionInfo = new SessionInfo(this);
                    HeatCacheController.Cache.Insert(HeatCacheKeyFactory.GetUserSessionKey(TenantId, SessionId).ToString(), sessionInfo, new DefaultCacheConfiguration
                    {
                        Expiration = sessionInfo.KeyInfo.Expiration - DateTime.UtcNow
                    });

                    _logger.LogInfo(ErrorCode.GenericInfo.ToString(), SubSystemID.DataLayer,
                                    LoggingContext.FromParameters(conn.ApplicationID, LoginId, null, SessionId),
                                    string.Format("Updated [{0}] properties for session [{1}] of user {2}", fields,
                                        SessionId, LoginId));
 
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens and disposes a connection around the connection-based overload below.
        /// </summary>
        private static bool DeleteSessionRecords(string tenantId, Expression<Func<Record, bool>> where, ConnectionParams cp)
        {
            using (var conn = new Connection(cp))
            {
                return DeleteSessionRecords(tenantId, where, conn);
            }
        }

        /// <summary>
        /// Deletes the rows matching the expression. Returns true and logs the count only when at
        /// least one row was removed.
        /// </summary>
        private static bool DeleteSessionRecords(string tenantId, Expression<Func<Record, bool>> where, IConnection connection)
        {
            using (var d = new Delete("Frs_ops_session_secondary_key") { Connection = connection })
            {
                d.AddWhere(where);
                int count = d.Execute();
                if (count > 0)
                {
                    _logger.LogInfo(ErrorCode.GenericInfo.ToString(), SubSystemID.DataLayer,
                                    LoggingContext.FromParameters(tenantId, connection.LoginID, null),
                                    string.Format("{0} session record(s) deleted.", count));
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Writes a full session row. If the table lacks one of the columns, the exception is
        /// caught and a second insert writes only the seven core columns; any other exception
        /// propagates.
        /// </summary>
        private void Insert(IConnection conn, bool noEnding = false)
        {
            try
            {
                using (var i = new Insert("Frs_ops_session_secondary_key") { Connection = conn })
                {
                    i.Values.Add("SessionId", SessionId);
                    i.Values.Add("LoginId", LoginId);
                    // noEnding stores DateTime.MaxValue ticks, so the stored row never falls at or
                    // before an expiration cutoff.
                    i.Values.Add("Expiration", noEnding ? DateTime.MaxValue.Ticks : KeyInfo.Expiration.Ticks);
                    i.Values.Add("RenewStart", noEnding ? DateTime.MaxValue.Ticks : KeyInfo.RenewStart.Ticks);
                    i.Values.Add("SecondaryEncryptionKey", KeyInfo.Value);
                    i.Values.Add("IPCMKey1", KeyInfo.IPCMKey1);
                    i.Values.Add("IPCMKey2", KeyInfo.IPCMKey2);
                    i.Values.Add("DBRevision", KeyInfo.DBRevision);
                    i.Values.Add("BuildVersion", KeyInfo.BuildVersion);
                    i.Values.Add("TZOffset", KeyInfo.TZOffset);
                    i.Values.Add("Timezone", KeyInfo.Timezone);
                    // A null role is stored as an empty string, as UpdateDatabase does.
                    i.Values.Add("Role", KeyInfo.Role ?? "");
                    i.Values.Add("Perks", KeyInfo.Perks);
                    i.Values.Add("IsAnonymous", KeyInfo.IsAnonymous);
                    i.Values.Add("IsSelfService", KeyInfo.IsSelfService);
                    i.Values.Add("SsoLoginId", KeyInfo.SsoLoginId);
                    i.Values.Add("AuthProviderName", KeyInfo.AuthProviderName);
                    i.Values.Add("IsTempPassword", KeyInfo.IsTempPassword);
                    i.Values.Add("Version", KeyInfo.Version);
                    i.Values.Add("Hash", KeyInfo.Hash);
                    i.Execute();
                }
            }
            catch (Exception ex)
            {
                if (!DDL.IsDbColumnNotFoundException(ex))
                {
                    throw;
                }
                using (var i = new Insert("Frs_ops_session_secondary_key") { Connection = conn })
                {
                    i.Values.Add("SessionId", SessionId);
                    i.Values.Add("LoginId", LoginId);
                    i.Values.Add("Expiration", noEnding ? DateTime.MaxValue.Ticks : KeyInfo.Expiration.Ticks);
                    i.Values.Add("RenewStart", noEnding ? DateTime.MaxValue.Ticks : KeyInfo.RenewStart.Ticks);
                    i.Values.Add("SecondaryEncryptionKey", KeyInfo.Value);
                    i.Values.Add("IPCMKey1", KeyInfo.IPCMKey1);
                    i.Values.Add("IPCMKey2", KeyInfo.IPCMKey2);
                    i.Execute();
                }
            }
            // Logged after either insert path has completed.
            _logger.LogDebug(ErrorCode.GenericInfo.ToString(), SubSystemID.Database,
                             DataLayer.Logging.ConnectionLoggingContext.Get(conn),
                             "Inserted secondary session row into Frs_ops_session_secondary_key for session " +
                             SessionId + " for user " + LoginId);

        }

        /// <summary>
        /// Creates all key material for a new session. Value is the HMAC of login and session id
        /// under the tenant's primary key. When that key is empty, the logins InternalServices and
        /// frs.admin (case-insensitive) use their own login as key, and any other login makes
        /// GetHash throw. ExpirationTimeOut is added as ticks, while RenewTimeOut is added
        /// directly.
        /// </summary>
        private static SecondaryKeyInfo CreateSecondaryKeyInfo(string loginId, string sessionId,
                                                               TenantSecondaryKeyParams secondaryKeyParams,
                                                               string buildVersion, 
                                                               string role, bool isAnonymous, bool isTempPassword, int version)
        {
            string encryptionKey = secondaryKeyParams.PrimaryEncryptionKey;
            if (string.IsNullOrEmpty(encryptionKey))
            {
                if (string.Compare(loginId, "InternalServices", StringComparison.InvariantCultureIgnoreCase) == 0
                    || string.Compare(loginId, "frs.admin", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    encryptionKey = loginId;
                }
            }

            DateTime now = DateTime.UtcNow;
            SecondaryKeyInfo keyInfo;
            // Starting values: UTC timezone with offset 0, no perks, not self-service, no SSO
            // details, and the current expected revision.
            var temp = new SecondaryKeyInfo
            {
                Expiration = now.Add(TimeSpan.FromTicks(secondaryKeyParams.ExpirationTimeOut)),
                RenewStart = now.Add(secondaryKeyParams.RenewTimeOut),
                Value = GetHash(encryptionKey, loginId, sessionId),
                IPCMKey1 = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("==", ""),
                IPCMKey2 = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("==", ""),
                DBRevision = MetaDBMaintain.ExpectedDBRevision(),
                BuildVersion = buildVersion ?? "",
                TZOffset = 0,
                Timezone = "Etc/UTC",
                Role = role ?? "",
                Perks = 0,
                IsAnonymous = isAnonymous,
                IsSelfService = false,
                SsoLoginId = null,
                AuthProviderName = null,
                IsTempPassword = isTempPassword,
                Version = version,
                Hash = ""
            };
            keyInfo = temp;
            // Must follow the assignment of Value, because Value is the HMAC key that GetHash
            // uses.
            keyInfo.Hash = GetHash(loginId, sessionId, keyInfo);

            return keyInfo;
        }

        /// <summary>
        /// Issues a delete with no filter, so every row in the session table goes, through the
        /// given connection. Returns true if any row was removed; no cache entries are cleared
        /// here.
        /// </summary>
        public static bool CleanUpAllSessions(IConnection conn)
        {
            using (var d = new Delete("Frs_ops_session_secondary_key") { Connection = conn })
            {
                int count = d.Execute();
                d.Dispose();
                if (count > 0)
                {
                    _logger.LogInfo(ErrorCode.GenericInfo.ToString(), SubSystemID.DataLayer,
                                    ConnectionLoggingContext.Get(conn),
                                    string.Format("{0} session record(s) deleted.", count));
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes blob rows whose SessionId is in the list, in one statement per call;
        /// CleanUpExpiredRecords keeps each list at 500 ids or fewer.
        /// </summary>
        private static void DeleteTempBlobs(IConnection conn, List<string> idsToDelete)
        {
            using (var deleteQuery = new Delete("Frs_ops_session_blob_storage") {Connection = conn})
            {
                deleteQuery.AddWhere(r => SQLFunctions.In(r.tf["SessionId"], idsToDelete));
                deleteQuery.Execute();
                deleteQuery.Dispose();
            }
        }

        /// <summary>
        /// Session hash: an HMAC keyed by Value over login, session id, role, revision, build
        /// version and perks, in that order. Timezone, SSO and anonymity fields do not affect it.
        /// </summary>
        private static string GetHash(string loginId, string sessionId, SecondaryKeyInfo keyInfo)
        {
            return GetHash(keyInfo.Value, loginId, sessionId, keyInfo.Role, keyInfo.DBRevision.ToString(CultureInfo.InvariantCulture), keyInfo.BuildVersion, keyInfo.Perks.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Converts the specified array of 8-bit unisgned bytes to
        /// its equivalent Base-32-encoded <see cref="String"/>
        /// representation.
        /// </summary>
        /// <param name="bytes">
        /// Array of 8-bit unsigned bytes; its length in bits must be a
        /// multiple of 5.
        /// </param>
        /// <returns>
        /// The string representation, in base 32, of the contents of <paramref 
        /// name="bytes"/>.
        /// </returns>
        private static string ToBase32String(byte[] bytes)
        {
            // validate parameter
            if (bytes == null) { return null; }
            // Null input returns null, and empty input returns an empty string before the length
            // check.
            if (bytes.Length == 0) { return ""; }

            // The bit count must be divisible by 5, which means the byte count must be too.
            // GenerateId's 20-byte digest gives 160 bits, so 32 characters.
            if ((bytes.Length * 8) % 5 != 0) // only for 5 octet groups
            { throw new NotSupportedException(""); }

            // Each digit is masked with 0x1f, so only indexes 0 to 31 are used and digits come
            // from 0-9 and A-V.
            const string alpha = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            var result = new char[(bytes.Length * 8) / 5];

            int index = 0;
            int bitOffset = 0;
            int resultOffset = 0;
            // Bits are taken least significant first: each byte is placed above the bits still
            // pending, and whole 5-bit groups are emitted from the bottom. A first byte 0x25
            // (00100101) emits 5 (00101) and leaves 3 bits (001) pending, which become the low
            // bits of the next digit.
            for (int i = 0; i < bytes.Length; ++i)
            {
                resultOffset |= bytes[i] << bitOffset;
                bitOffset += 8;

                while (bitOffset >= 5)
                {
                    result[index++] = alpha[resultOffset & 0x1f];
                    resultOffset >>= 5;
                    bitOffset -= 5;
                }
            }

            return new string(result);
        }

        #endregion

        /// <summary>
        /// Bit flags naming the columns UpdateDatabase may write; combine them with | and test them
        /// with &amp;. Each member is a distinct bit, from 1 up to 1 &lt;&lt; 13.
        /// </summary>
        [Flags]
        private enum eField : uint
        {
            DBRevision = 1U << 0,
            BuildVersion = 1U << 1,
            TZOffset = 1U << 2,
            Timezone = 1U << 3,
            Role = 1U << 4,
            Perks = 1U << 5,
            IsAnonymous = 1U << 6,
            IsSelfService = 1U << 7,
            SsoLoginId = 1U << 8,
            AuthProviderName = 1U << 9,
            IsTempPassword = 1U << 10,
            Version = 1U << 11,
            Hash = 1U << 12,
            SsoSessionIndex = 1U << 13
        }
    }
}
