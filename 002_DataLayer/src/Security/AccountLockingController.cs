/*
 * Tracks failed logon attempts per login and moves accounts between no lock, soft lock and hard
 * lock. It keeps two per-tenant entries in the HEAT cache, the lock configuration and the list of
 * locked accounts, and keeps them in step with the identity store records. In the logon flow,
 * GetTenantData loads the configuration and list, and GetAccountLockInfoById finds or reads one
 * login's record. PreAuthenticate then rejects hard-locked accounts, and PostAuthenticate adjusts
 * counter and lock state after the credential check. Lock and unlock calls change the object,
 * merge it into the cached list under a per-tenant lock and trace a security event; the NoSave
 * variants leave SaveLockInfo to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using ServiceManager.Logging;

namespace DataLayer.Security
{
    /// <summary>
    /// Account locking controller, used to handle account locking feature
    /// </summary>
    public static class AccountLockingController
    {
        /// <summary>
        /// Configuration settings key in the system settings
        /// </summary>
        public const string ACCOUNT_LOCKING_CONFIG_KEY = "AccountLockingSettings";

        #region Get/Set

        /// <summary>
        /// Gets the Account Locking Configuration from the cache for a tenant
        /// </summary>
        /// <param name="tenantId">Tenant</param>
        /// <param name="provider">IAccountLockingProvider</param>
        /// <returns>Account Locking Configuration</returns>
        public static AccountLockingConfiguration GetAccountLockingConfiguration(string tenantId, IAccountLockingProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider), "Account locking provider is required.");
            }
            // The key depends only on the tenant id, so SetAccountLockingConfiguration must build
            // the same key from the session's application id for its invalidation to reach this
            // entry.
            HeatCacheKey cacheKey = HeatCacheKeyFactory.GetTenantSettingsKey(tenantId, HeatCacheKeyFactory.TenantSettingsType.AccountLocking);
            // The returned object is discarded and nothing is locked here; the call only makes
            // sure the tenant has a sync object before any later SyncLockCache.
            tenantSyncObject.GetOrAdd(tenantId, (k) => new object());
            AccountLockingConfiguration cachedConfiguration = HeatCacheController.Cache.GetValue<AccountLockingConfiguration>(cacheKey);
            // On a cache miss the provider is asked for the configuration, and the result is
            // cached until expiry or until SetAccountLockingConfiguration deletes the key.
            if (cachedConfiguration == null)
            {
                var accountLockingConfiguration = provider.GetConfiguration();
                // A missing configuration is an error rather than a reason to fall back to
                // defaults, and nothing is cached, so the next call asks the provider again.
                if (accountLockingConfiguration == null)
                {
                    throw new AccountLockingConfigurationException(
                        S._E("Tenant '{0}' account locking configuration was not found.", tenantId));
                }
                // This uses a plain DefaultCacheConfiguration, not the five-minute _cacheConfig
                // used for the locked-accounts list.
                HeatCacheController.Cache.Insert(cacheKey, accountLockingConfiguration, new DefaultCacheConfiguration());
                cachedConfiguration = accountLockingConfiguration;
            }

            return cachedConfiguration;
        }

        /// <summary>
        /// Sets the Account Locking Configuration for the given context
        /// </summary>
        /// <param name="sessionContext">Session Context (Need elevated session, otherwise exception will be thrown)</param>
        /// <param name="changeLogState">Change Log State</param>
        /// <param name="settings">Tenant settings</param>
        public static void SetAccountLockingConfiguration(ISessionContextEx sessionContext, ChangeLogState changeLogState, AccountLockingConfiguration settings)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), "Session context is required.");
            }
            // The settings are written before the cache entry is deleted, so a read that misses
            // after the delete loads the new values from the provider.
            SetAccountLockingConfigurationInternal(sessionContext, changeLogState, settings);

            // invalidate cache
            var cacheKey = HeatCacheKeyFactory.GetTenantSettingsKey(sessionContext.ApplicationID(), HeatCacheKeyFactory.TenantSettingsType.AccountLocking);
            HeatCacheController.Cache.Delete(cacheKey);
        }

        /// <summary>
        /// Settings is read without a null check, so a null argument fails on the first update,
        /// before any setting has been written.
        /// </summary>
        private static void SetAccountLockingConfigurationInternal(ISessionContextEx sessionContext, ChangeLogState changeLogState, AccountLockingConfiguration settings)
        {
            // Each value is stored as its own key in the "SoftLock" group; these names must match
            // the ones ReadAccountLockingConfigurationFromDb reads back, and the final flag is
            // true only for the API key id.
            SystemSettingsController.Update(sessionContext, changeLogState, "SoftLock", "SoftLockAttempts", settings.SoftLockAttempts, false);
            SystemSettingsController.Update(sessionContext, changeLogState, "SoftLock", "HardLockAttempts", settings.HardLockAttempts, false);
            SystemSettingsController.Update(sessionContext, changeLogState, "SoftLock", "SoftLockPeriod", settings.SoftLockPeriod, false);
            SystemSettingsController.Update(sessionContext, changeLogState, "SoftLock", "SoftAccountLockingEnabled", settings.Enabled, false);
            SystemSettingsController.Update(sessionContext, changeLogState, "SoftLock", "SoftAccountLockingAPIKey", settings.APIKeyId, true);

            using (Connection conn = new Connection(sessionContext))
            {
                // The audit event is written on its own connection after all five settings have
                // been updated.
                using (var securityEvent = new SecurityHistory.AuthorizedSecurityEvent(
                    conn,
                    SecurityHistory.SecurityEventType.ServiceManagerConfigurationChanged)
                { Message = S._S("Account locking configuration has been changed.") })
                {
                    SecurityHistory.SecurityTrace.Instance.TraceEvent(securityEvent);
                }
            }
        }
        #endregion

        /// <summary>
        /// Check and return the LogoutOnSessionExpiry label if found
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        public static bool LogoutOnSessionExpiry(ISessionContext sessionContext)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), "Session context is required.");
            }
            // Reads the flag from TenantSetting and returns false whenever the column is not
            // present.
            using (Connection conn = new Connection(sessionContext))
            {
                using (Query q = new Query())
                {
                    q.Connection = conn;
                    // No filter is added, so the query covers every TenantSetting row and
                    // SingleOrDefault expects at most one.
                    q.AddTable(new QuerySyntax.Table("TenantSetting"));
                    // Check if the column exits
                    var columns = CachedTableQuery.GetColumnNames(conn, "TenantSetting");
                    // The column check comes first so that databases lacking the column return
                    // false instead of failing the query.
                    if (columns.Contains("LogoutOnSessionExpiry"))
                    {
                        // When no row exists the default value passes through Convert.ToBoolean,
                        // which yields false.
                        bool logoutOnSessionExpiry = Convert.ToBoolean(q.Select(r => r.tf["LogoutOnSessionExpiry"].FetchBool()).SingleOrDefault());
                        return logoutOnSessionExpiry;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Updates the SessionTimeout field in the TenantSetting table.
        /// </summary>
        /// <param name="timeout">The timeout value.</param>
        /// <param name="sessionContext">Session context.</param>
        public static void SetSessionTimeout(int timeout, ISessionContext sessionContext, bool LogoutOnSessionExpiry = false)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), "Session context is required.");
            }
            // The update has no where clause, so it sets the timeout on every TenantSetting row
            // and records the caller's login and UTC time as the modifier.
            using (Connection conn = new Connection(sessionContext))
            {
                using (Update tableUpdate = new Update("TenantSetting"))
                {
                    tableUpdate.Connection = conn;
                    tableUpdate.SetValue("SessionTimeout", timeout);
                    tableUpdate.SetValue("LastModBy", sessionContext.LoginID());
                    tableUpdate.SetValue("LastModDateTime", DateTime.UtcNow);
                    // Check if the column exits
                    var columns = CachedTableQuery.GetColumnNames(conn, "TenantSetting");
                    // The parameter named LogoutOnSessionExpiry shadows the method of the same
                    // name; it is written only when the column exists and is otherwise ignored.
                    if (columns.Contains("LogoutOnSessionExpiry"))
                    {
                        tableUpdate.SetValue("LogoutOnSessionExpiry", LogoutOnSessionExpiry);
                    }
                    // Zero affected rows, as with an empty TenantSetting table, is reported as an
                    // exception.
                    if (tableUpdate.Execute() == 0)
                    {
                        throw new Exception(S._S("Tenant '{0}' session timeout was not updated.", sessionContext.ApplicationID()));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if cache has been updated and there was or there should be just invalidation and reinsertion
        /// </summary>
        /// <param name="cachedList">cachedList</param>
        /// <param name="accountLockInfo">accountLockInfo</param>
        /// <returns>cache has been udpated</returns>
        private static bool MergeCache(List<AccountLockInfo> cachedList, AccountLockInfo accountLockInfo)
        {
            // Returns true when an entry was removed or added. For example, a list holding "Bob"
            // as Soft merged with "bob" as None loses that entry and gets nothing back, giving
            // true.
            bool inserted = false;
            // When no list is cached there is nothing to merge and false is returned; the list is
            // rebuilt later from the provider by GetTenantAccountsLockInfo.
            if (cachedList != null)
            {
                // Removes existing
                foreach (var l in cachedList.Where(ali => string.Compare(ali.LoginId, accountLockInfo.LoginId, StringComparison.OrdinalIgnoreCase) == 0).ToList())
                {
                    inserted = cachedList.Remove(l);
                }

                // If account is locked, adds it
                if (accountLockInfo.LockType != LockType.None)
                {
                    cachedList.Add(accountLockInfo);
                    inserted = true;
                }
            }
            return inserted;
        }

        /// <summary>
        /// Merges one login's lock state into the tenant's cached list of locked accounts and
        /// re-inserts the list only when the merge changed it.
        /// </summary>
        public static void SyncLockCache(string tenantId, AccountLockInfo accountLockInfo, bool notifyCacheChange = true)
        {
            if (accountLockInfo == null)
            {
                throw new ArgumentNullException(nameof(accountLockInfo), "Account lock info is required.");
            }
            var cacheKey = new HeatCacheKey(HeatCacheItemType.AccountLockInfoCache, tenantId);
            // The per-tenant lock serialises the read, merge and insert for one tenant within this
            // process, so two concurrent merges do not overwrite each other's change.
            lock (tenantSyncObject.GetOrAdd(tenantId, (k) => new object()))
            {
                var cachedList = HeatCacheController.Cache.GetValue<List<AccountLockInfo>>(cacheKey);
                // The merge works on a new list, so the list returned from the cache is not
                // changed in place.
                cachedList = cachedList == null ? null : new List<AccountLockInfo>(cachedList);
                if (MergeCache(cachedList, accountLockInfo))
                {
                    // Callers pass false when adding an entry found in the database
                    // (GetAccountLockInfoById); that path skips the explicit delete and only
                    // inserts.
                    if (notifyCacheChange)
                    {
                        HeatCacheController.Cache.Delete(cacheKey);
                    }
                    // The re-inserted list gets the five-minute _cacheConfig expiry again.
                    HeatCacheController.Cache.Insert(cacheKey, cachedList, _cacheConfig);
                }
            }
        }
        #region Manage Account Lock

        // Lock Account without saving
        public static void LockAccountNoSave(AccountLockInfo accountLockInfo, LockType lockType, ISessionContext sessionContext)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), "Session context is required.");
            }

            if (accountLockInfo == null)
            {
                throw new ArgumentNullException(nameof(accountLockInfo), "Account lock info is required.");
            }
            // The lock time is taken in UTC at the moment of locking, and the cache is updated
            // before the security event is traced.
            accountLockInfo.SetLockState(lockType, DateTime.UtcNow);
            // Updates cache
            SyncLockCache(sessionContext.ApplicationID(), accountLockInfo);

            // Track activity
            using (Connection conn = new Connection(sessionContext))
            using (var secEvent = new SecurityHistory.PassiveActionSecurityEvent(accountLockInfo.LoginId, conn, SecurityHistory.SecurityEventType.UserAccountLocked))
            {
                secEvent.Message = S._S("Account has been locked with lock type '{0}'", accountLockInfo.LockType);
                SecurityHistory.SecurityTrace.Instance.TraceEvent(secEvent);
            }
        }
        // Lock Account without saving
        public static void LockAccountNoSave(string loginId, LockType lockType, ISessionContext sessionContext)
        {
            // A fresh AccountLockInfo for the login is locked, so any stored attempt count or date
            // is not carried over into the cache entry.
            LockAccountNoSave(new AccountLockInfo(loginId), lockType, sessionContext);
        }

        /// <summary>
        /// Changes the cache and trace first, then persists; if SaveLockInfo throws, the cache
        /// already shows the new lock state.
        /// </summary>
        public static void LockAccount(AccountLockInfo accountLockInfo, LockType lockType, ISessionContext sessionContext)
        {
            LockAccountNoSave(accountLockInfo, lockType, sessionContext);
            SaveLockInfo(accountLockInfo, sessionContext);
        }

        // Unlock Account without saving
        public static void UnlockAccountNoSave(AccountLockInfo accountLockInfo, ISessionContext sessionContext)
        {
            // Unlike LockAccountNoSave, this does no null checks; a null accountLockInfo or
            // sessionContext fails at the first use.
            accountLockInfo.SetLockState(LockType.None, null);
            // Clearing the lock also resets the attempt counter, so a later failure starts
            // counting from the beginning.
            accountLockInfo.ResetLogonCounter();
            // Updates cache
            SyncLockCache(sessionContext.ApplicationID(), accountLockInfo);

            // Track activity
            using (Connection conn = new Connection(sessionContext))
            using (var securityEvent = new SecurityHistory.PassiveActionSecurityEvent(accountLockInfo.LoginId, conn, SecurityHistory.SecurityEventType.UserAccountUnlocked) { Message = S._S("Account has been unlocked") })
            {
                SecurityHistory.SecurityTrace.Instance.TraceEvent(securityEvent);
            }
        }
        // Unlock Account without saving
        public static void UnlockAccountNoSave(string loginId, ISessionContext sessionContext)
        {
            // Builds an empty entry for the login and unlocks that, which removes the login from
            // the cached list by name.
            UnlockAccountNoSave(new AccountLockInfo(loginId), sessionContext);
        }

        // Manually unlocks account
        public static void UnlockAccount(AccountLockInfo accountLockInfo, ISessionContext sessionContext)
        {
            // Cache and trace are updated before the database write, in the same order as
            // LockAccount.
            UnlockAccountNoSave(accountLockInfo, sessionContext);
            SaveLockInfo(accountLockInfo, sessionContext);
        }
        #endregion 

        #region Locking-Unlocking checkers
        /// <summary>
        /// Returns the stored lock type from the tenant's list without checking any soft lock
        /// period.
        /// </summary>
        public static LockType GetUserLockType(string loginId, IAccountLockingTenantData accountLockingTenantData)
        {
            if (accountLockingTenantData == null)
            {
                throw new ArgumentNullException(nameof(accountLockingTenantData), "Account locking tenant context is required.");
            }
            // A missing or disabled configuration makes every login read as unlocked, whatever
            // lock state is stored.
            if (accountLockingTenantData.Configuration != null && accountLockingTenantData.Configuration.Enabled)
            {
                var accountInfo = accountLockingTenantData.AccountsLockInfo.FirstOrDefault(u => string.Compare(u.LoginId, loginId, StringComparison.OrdinalIgnoreCase) == 0);
                // A login absent from the list, which holds only locked accounts, yields None.
                return accountInfo?.LockType ?? LockType.None;
            }
            return LockType.None;
        }

        public static bool IsUserLocked(string loginId, IAccountLockingTenantData accountLockingTenantData)
        {
            if (accountLockingTenantData == null)
            {
                throw new ArgumentNullException(nameof(accountLockingTenantData), "Account locking tenant context is required.");
            }

            // The same enabled check as GetUserLockType applies, but the decision is left to
            // IsAccountLocked with the configuration, so it can differ from a non-None stored lock
            // type.
            if (accountLockingTenantData.Configuration != null && accountLockingTenantData.Configuration.Enabled)
            {
                var accountInfo = accountLockingTenantData.AccountsLockInfo.FirstOrDefault(u => string.Compare(u.LoginId, loginId, StringComparison.OrdinalIgnoreCase) == 0);

                return accountInfo != null && accountInfo.IsAccountLocked(accountLockingTenantData.Configuration);
            }
            return false;
        }


        /// <summary>
        /// Maps the attempt count to the lock it calls for. With SoftLockAttempts 3 and
        /// HardLockAttempts 5: count 2 gives None, 3 or 4 gives Soft, and 5 or more gives Hard.
        /// </summary>
        public static LockType GetRequiredLockType(AccountLockInfo accountLockInfo, AccountLockingConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration), "Account locking configuration is required.");
            }
            if (accountLockInfo == null)
            {
                throw new ArgumentNullException(nameof(accountLockInfo), "Account lock info is required.");
            }
            // A zero count or an account already hard locked gives None, so a hard lock is never
            // asked for again or downgraded here.
            if (accountLockInfo.LogonAttemptsCount > 0 && accountLockInfo.LockType != LockType.Hard)
            {
                // Hard is tested first, so if the hard threshold is at or below the soft one, the
                // hard lock wins.
                if (accountLockInfo.LogonAttemptsCount >= configuration.HardLockAttempts)
                {
                    return LockType.Hard;
                }
                else if (accountLockInfo.LogonAttemptsCount >= configuration.SoftLockAttempts)
                {
                    return LockType.Soft;
                }
            }

            return LockType.None;
        }

        #endregion

        #region Get AccountLockInfo
        public static AccountLockInfo GetAccountLockInfoById(string loginId, ISessionContext sessionContext, IAccountLockingProvider provider)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), "Session context is required.");
            }
            // The cached list is tried first; since it holds only locked accounts, unlocked logins
            // always fall through to the database.
            var accountLockInfo = GetTenantAccountsLockInfo(sessionContext.ApplicationID(), provider).FirstOrDefault(u => string.Compare(u.LoginId, loginId, StringComparison.OrdinalIgnoreCase) == 0);
            // A provider of null fails inside GetTenantAccountsLockInfo before the database is
            // read.
            if (accountLockInfo == null)
            {
                using (Connection conn = new Connection(sessionContext))
                {
                    // Gets information from Db
                    accountLockInfo = ReadAccountLockInfoFromDb(loginId, conn);
                    if (accountLockInfo == null)
                    {
                        // Creates a new empty entry
                        accountLockInfo = new AccountLockInfo(loginId);
                    }
                    else if (accountLockInfo.LockType != LockType.None)
                    {
                        // Only a locked record read from the database is added to the cache;
                        // unlocked ones are returned without caching.
                        SyncLockCache(sessionContext.ApplicationID(), accountLockInfo, false);
                    }
                }
            }
            return accountLockInfo;
        }
        #endregion

        #region Get Tenant Accounts Lock Info
        public static List<AccountLockInfo> GetTenantAccountsLockInfo(string tenantId, IAccountLockingProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider), "Account locking provider is required.");
            }
            // Uses the same key as SyncLockCache, so both work on one list per tenant.
            var cacheKey = new HeatCacheKey(HeatCacheItemType.AccountLockInfoCache, tenantId);
            tenantSyncObject.GetOrAdd(tenantId, (k) => new object());
            var cachedList = HeatCacheController.Cache.GetValue<List<AccountLockInfo>>(cacheKey);
            if (cachedList == null)
            {
                // A null from the provider is cached as an empty list, so the provider is not
                // asked again until the entry expires after five minutes.
                cachedList = provider.GetAccountsLockInfo() ?? new List<AccountLockInfo>();
                HeatCacheController.Cache.Insert(cacheKey, cachedList, _cacheConfig);
            }
            // Returns the cached instance itself; SyncLockCache replaces it with a new list rather
            // than changing it.
            return cachedList;
        }
        #endregion

        #region Read from DB

        /// <summary>
        /// Gets the Account Locking Configuration from database for the tenant associated with the database
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <returns>Account Locking Configuration</returns>
        public static AccountLockingConfiguration ReadAccountLockingConfigurationFromDb(IConnection connection)
        {
            // With no "SoftLock" settings at all, AccountLockingConfiguration.Empty is returned
            // unchanged.
            AccountLockingConfiguration configuration = AccountLockingConfiguration.Empty;
            Dictionary<string, object> configData = SystemSettingsController.Get(connection, "SoftLock");
            if (configData != null && configData.Count > 0)
            {
                // Missing or non-convertible values fall back to 100 hard attempts, 99 soft
                // attempts, period 5, no API key and disabled. ToInt32(null) uses the current
                // culture's format provider.
                configuration = new AccountLockingConfiguration()
                {
                    HardLockAttempts = configData.TryGetValue("HardLockAttempts", out object value) && value is IConvertible ? ((IConvertible)value).ToInt32(null) : 100,
                    SoftLockAttempts = configData.TryGetValue("SoftLockAttempts", out value) && value is IConvertible ? ((IConvertible)value).ToInt32(null) : 99,
                    SoftLockPeriod = configData.TryGetValue("SoftLockPeriod", out value) && value is IConvertible ? ((IConvertible)value).ToInt32(null) : 5,
                    APIKeyId = configData.TryGetValue("SoftAccountLockingAPIKey", out value) && value is string ? (string)value : null,
                    Enabled = configData.TryGetValue("SoftAccountLockingEnabled", out value) && value is bool ? (bool)value : false,
                };
                // An enabled setting holds only if the referenced API key exists, so a missing or
                // deleted key makes the tenant read as disabled.
                if (configuration.Enabled)
                {
                    configuration.Enabled = CheckApiKeyExists(configuration.APIKeyId, connection);
                }

            }
            return configuration;
        }

        private static bool CheckApiKeyExists(string apiKeyId, IConnection connection)
        {
            // A null or empty key id counts as missing, so locking cannot be enabled without one.
            if (string.IsNullOrEmpty(apiKeyId))
            {
                return false;
            }

            // The lookup is scoped to the connection's application id, and both out values are
            // discarded.
            return APIKeys.APIKeysManagement.GetAPIKey(apiKeyId, connection.ApplicationID, connection, false, out _, out _) != null;
        }

        /// <summary>
        /// Returns the RecId of the first row whose login field matches, or an empty string when
        /// none does.
        /// </summary>
        private static string GetAccountRecId(IConnection connection, string loginId)
        {
            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            using (Query q = new Query())
            {
                q.Connection = connection;
                // Uses the identity store table when one exists, otherwise "Profile"; the login
                // field name comes from the identity store info either way.
                q.AddTable(new QuerySyntax.Table(identityStoreInfo.StoreExists ? identityStoreInfo.IdentityStoreTableName : "Profile"));
                q.AddFields("RecId");
                q.AddWhere(r => r.tf[identityStoreInfo.LoginIdFieldName] == loginId);

                foreach (var record in q)
                {
                    return record.tf["RecId"].GetString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Loads every account whose stored lock type is Soft or Hard, for example to build the
        /// provider's list.
        /// </summary>
        public static List<AccountLockInfo> ReadLockedAccountsFromDb(IConnection connection)
        {
            List<AccountLockInfo> accounts = new List<AccountLockInfo>();
            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table(identityStoreInfo.StoreExists ? identityStoreInfo.IdentityStoreTableName : "Profile"));
                q.AddFields(identityStoreInfo.LoginIdFieldName, identityStoreInfo.LockTypeFieldName, identityStoreInfo.LockDateFieldName, identityStoreInfo.LoginAttemptCountFieldName);
                // The filter compares against the enum names, which is the text SaveLockInfo
                // writes; unlocked rows hold an empty string and are not matched.
                string softLockValue = LockType.Soft.ToString();
                string hardLockValue = LockType.Hard.ToString();
                q.AddWhere(r => r.tf[identityStoreInfo.LockTypeFieldName] == softLockValue || r.tf[identityStoreInfo.LockTypeFieldName] == hardLockValue);
                foreach (var record in q)
                {
                    accounts.Add(CreateAccountLockInfoFromDbRecord(record, connection));
                }
            }
            return accounts;
        }

        /// <summary>
        /// Returns the first row for the login, or null when the login has no record.
        /// </summary>
        private static AccountLockInfo ReadAccountLockInfoFromDb(string loginId, IConnection connection)
        {
            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            using (Query q = new Query())
            {
                q.Connection = connection;
                q.AddTable(new QuerySyntax.Table(identityStoreInfo.StoreExists ? identityStoreInfo.IdentityStoreTableName : "Profile"));
                q.AddFields(identityStoreInfo.LoginIdFieldName, identityStoreInfo.LockTypeFieldName, identityStoreInfo.LockDateFieldName, identityStoreInfo.LoginAttemptCountFieldName);
                q.AddWhere(r => r.tf[identityStoreInfo.LoginIdFieldName] == loginId);
                foreach (var record in q)
                {
                    return CreateAccountLockInfoFromDbRecord(record, connection);
                }
            }
            return null;
        }

        /// <summary>
        /// The identity store info is fetched again for each record, so the field names match those
        /// used by the query that produced it.
        /// </summary>
        private static AccountLockInfo CreateAccountLockInfoFromDbRecord(Record r, IConnection connection)
        {
            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            string lockType = r.tf[identityStoreInfo.LockTypeFieldName].GetString();
            DateTime? lockDate = r.tf[identityStoreInfo.LockDateFieldName].IsNull() ? (DateTime?)null : r.tf[identityStoreInfo.LockDateFieldName].FetchDateTime();
            // An empty lock type means None; any other text goes through a case-sensitive
            // Enum.Parse and throws if it is not a LockType name.
            return new AccountLockInfo(r.tf[identityStoreInfo.LoginIdFieldName].FetchString(), string.IsNullOrEmpty(lockType) ? LockType.None : (LockType)Enum.Parse(typeof(LockType), lockType), lockDate, Convert.ToInt32(r.tf[identityStoreInfo.LoginAttemptCountFieldName].GetValue()));
        }
        #endregion

        #region Write to DB
        /// <summary>
        /// Writes the attempt count, lock date and lock type to the user's identity record inside
        /// an object transaction.
        /// </summary>
        public static void SaveLockInfo(AccountLockInfo accountLockInfo, ISessionContext sessionContext)
        {
            _logger.LogDebug($"{ErrorCode.AccountLocking_002}", SubSystemID.UserAccountLocking, LoggingContext.FromSessionContext(sessionContext), $"Saving account lock information {accountLockInfo}.");
            using (Connection conn = new Connection(sessionContext))
            {
                var identityStoreInfo = IdentityStore.GetIdentitystoreInfo(conn);
                using (ObjectTransaction objTrans = new ObjectTransaction(sessionContext, conn))
                {
                    var recId = GetAccountRecId(conn, accountLockInfo.LoginId);
                    Dictionary<string, object> fieldsWithValues = new Dictionary<string, object>();
                    fieldsWithValues.Add(identityStoreInfo.LoginAttemptCountFieldName, accountLockInfo.LogonAttemptsCount);
                    // Null dates and the None lock type are stored as empty strings;
                    // CreateAccountLockInfoFromDbRecord turns an empty lock type back into None.
                    fieldsWithValues.Add(identityStoreInfo.LockDateFieldName, accountLockInfo.LockDate == null ? string.Empty : (object)accountLockInfo.LockDate.Value);
                    fieldsWithValues.Add(identityStoreInfo.LockTypeFieldName, accountLockInfo.LockType == LockType.None ? string.Empty : accountLockInfo.LockType.ToString());
                    SaveResponseErrors errors = new SaveResponseErrors();
                    SaveAndActionResponse response = new SaveAndActionResponse();
                    string userTableRef = IdentityStore.GetCurrentUserTableRefByLoginId(accountLockInfo.LoginId, conn);
                    // When the lookup returns "#", nothing is written and no error is raised, so
                    // the lock state stays only in the cache.
                    if (userTableRef != "#")
                    {
                        objTrans.AddUpdate(userTableRef, recId, fieldsWithValues, errors);
                        objTrans.Execute(errors, new ExecuteAction(), response);
                        // Errors from the transaction are raised before Commit, so a failed save
                        // is not committed.
                        if (errors.HasErrors())
                        {
                            throw new Exception(S._S("Cannot updated account information: {0}.", errors.GetMessageText()));
                        }
                        objTrans.Commit();
                    }
                }
            }
        }
        #endregion

        #region Flow methods

        /// <summary>
        /// Combines configuration and locked list; when locking is disabled the list cache is not
        /// read and an empty list is returned.
        /// </summary>
        public static AccountLockingTenantData GetTenantData(string tenantId, IAccountLockingProvider provider)
        {
            var configuration = GetAccountLockingConfiguration(tenantId, provider);
            var lockedAccounts = configuration.Enabled ? GetTenantAccountsLockInfo(tenantId, provider) : new List<AccountLockInfo>();
            return
                new AccountLockingTenantData()
                {
                    Configuration = configuration,
                    AccountsLockInfo = lockedAccounts
                };
        }

        public static AuthenticationStatus PostAuthenticate(AuthenticationStatus authStatus, AccountLockInfo accountLockInfo, AccountLockingConfiguration accountLockingConfiguration, ISessionContext sessionContext)
        {
            if (accountLockInfo == null)
            {
                throw new ArgumentNullException(nameof(accountLockInfo), "Account lock info is required.");
            }
            if (sessionContext == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), "Session context is required.");
            }

            // A successful logon keeps its status unless the account ends up locked; a failure
            // keeps its status only if no lock results.
            AuthenticationStatus resultAuthStatus = authStatus;
            _logger.LogDebug($"{ErrorCode.AccountLocking_003}", SubSystemID.UserAccountLocking, LoggingContext.FromSessionContext(sessionContext), $"Post authenticate {accountLockInfo}.");
            // There was successful login
            if (authStatus == AuthenticationStatus.Success)
            {
                // Account is soft locked, watch for error message that is logged in security events.
                if (accountLockInfo.IsAccountSoftLocked(accountLockingConfiguration))
                {
                    resultAuthStatus = AuthenticationStatus.AccountSoftLocked;
                }
                else
                {
                    // Account is unlocked or not locked!
                    if (accountLockInfo.LogonAttemptsCount > 0)
                    {
                        // A success clears earlier failed attempts, so the next failure counts
                        // from one.
                        accountLockInfo.ResetLogonCounter(); // soft lock logon refresh
                    }
                    // The unlock also runs when only a lock date remains, so stale lock data is
                    // cleared as well.
                    if (accountLockInfo.LockType != LockType.None || accountLockInfo.LockDate != null) // soft lock unlock only
                    {
                        UnlockAccountNoSave(accountLockInfo, sessionContext);
                    }
                }
            }
            else // Failure login
            {
                // With soft at 3 and hard at 5, a failure moving the count from 2 to 3 soft locks,
                // 3 to 4 leaves the soft lock alone, and 4 to 5 hard locks.
                accountLockInfo.IncrementLogonCounter();
                // The configuration is required on this path; GetRequiredLockType throws if it is
                // null.
                LockType lockType = GetRequiredLockType(accountLockInfo, accountLockingConfiguration);

                // Locking only when the required type differs from the current one avoids tracing
                // the same lock event again on each further failure.
                if (lockType != LockType.None && accountLockInfo.LockType != lockType)
                {
                    LockAccountNoSave(accountLockInfo, lockType, sessionContext);
                }
            }

            // Only changed records reach the database, so a repeated success with no prior
            // failures writes nothing.
            if (accountLockInfo.IsUpdated)
            {
                SaveLockInfo(accountLockInfo, sessionContext); // accessed only if accountLockInfo is updated (performance)
            }

            // Whatever the credential result, a remaining lock decides the returned status.
            if (accountLockInfo.LockType != LockType.None)
            {
                resultAuthStatus = accountLockInfo.LockType == LockType.Soft ? AuthenticationStatus.AccountSoftLocked : AuthenticationStatus.AccountHardLocked;
            }

            return resultAuthStatus;
        }

        /// <summary>
        /// PreAuthenticate
        /// </summary>
        /// <param name="accountLockInfo">AccountLockInfo</param>
        /// <returns>AuthenticationStatus.AccountHardLocked or AuthenticationStatus.Success</returns>
        public static AuthenticationStatus PreAuthenticate(AccountLockInfo accountLockInfo)
        {
            if (accountLockInfo == null)
            {
                throw new ArgumentNullException(nameof(accountLockInfo), "Account lock info is required.");
            }
            // Only a hard lock stops a logon before the credential check; soft locks are handled
            // after it in PostAuthenticate.
            return accountLockInfo.IsAccountHardLocked() ? AuthenticationStatus.AccountHardLocked : AuthenticationStatus.Success;
        }
        #endregion 
        /// <summary>
        /// The five-minute expiry applies to the per-tenant locked-accounts list only.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration() { Expiration = TimeSpan.FromMinutes(5) };
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// Holds one lock object per tenant id, created on first use; entries are never removed, so
        /// the dictionary grows with each tenant seen.
        /// </summary>
        static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();
    }
}
