/*
 * Records logon history rows for user sessions, and security events, in the
 * Bradalin_ops_logon_history table. OnLogin inserts a row for each login attempt. OnRoleSelected
 * either rewrites the role on that row or adds a role-change row. UpdateSession pushes the
 * expected logout time forward on each request, and OnLogout stamps an explicit logout on the
 * newest row. Each step that comes after login first finds that row through GetPreviousUserSession
 * and skips sessions an administrator has terminated. Every read or write keyed on SessionId
 * passes the id through EncryptSessionId first, so stored and looked-up values take the same form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CentralConfig.Contract;
using DataLayer.Logging;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.AspNetCore.Http;
using ServiceManager.Logging;
using HEAT.Legacy.Authentication.Sso;
using ServiceManager.Service.Common;
using SaaS.Shared;

namespace DataLayer.Security.SecurityHistory
{
    /// <summary>
    /// Provides both static logon-history entry points and an instance InsertEvent; only the
    /// instance InsertEvent is reached through the authorized security history interface.
    /// </summary>
    public class SecurityHistoryController : IAuthorizedSecurityHistoryController
    {
        private static readonly LogAccess _logger = new LogAccess();

        private static readonly ConcurrentDictionary<string, object> tenantSyncObject =
            new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Minimal session context built around an existing connection, so metadata lookups can run
        /// without a real user session. It serves login, application, role, session id and language
        /// from the connection or constructor. Every other member throws NotSupportedException, so
        /// it must only be handed to calls that read those few members.
        /// </summary>
        private class QueryConnectionSessionContext : ISessionContext
        {
            private const string DefaultLanguageId = "en-US";
            private readonly string _languageId;

            public QueryConnectionSessionContext(IConnection connection, string languageId = null)
            {
                Connection = connection;
                // A null or empty language falls back to en-US; the same value is returned as the
                // language, the language pack and the default language pack.
                _languageId = string.IsNullOrEmpty(languageId) ? DefaultLanguageId : languageId;
            }

            public string LoginID()
            {
                return Connection.LoginID;
            }

            public string ApplicationID()
            {
                return Connection.ApplicationID;
            }

            public string CurrentRole()
            {
                return Connection.CurrentRole;
            }

            /// <summary>
            /// Not supported by this context; any caller that needs a staging area cannot use it.
            /// </summary>
            public string StagingAreaID()
            {
                throw new NotSupportedException();
            }

            public string SessionId()
            {
                return Connection.SessionID;
            }

            public string SessionKey()
            {
                throw new NotSupportedException();
            }

            public string SessionExpire()
            {
                throw new NotSupportedException();
            }

            public int SessionTZOffset()
            {
                throw new NotSupportedException();
            }

            public string LanguageId()
            {
                return _languageId;
            }

            public string NativeLanguageId()
            {
                throw new NotSupportedException();
            }

            public string DefaultLanguagePack()
            {
                return _languageId;
            }

            public string ServerURL()
            {
                throw new NotSupportedException();
            }

            public string SurveyURL()
            {
                throw new NotSupportedException();
            }

            public SessionPerks SessionPerks()
            {
                throw new NotSupportedException();
            }

            public string SsoLoginId()
            {
                throw new NotSupportedException();
            }

            public string AuthProviderName()
            {
                throw new NotSupportedException();
            }

            public string SsoSessionIndex()
            {
                throw new NotSupportedException();
            }

            public string LanguagePack()
            {
                return _languageId;
            }

            /// <summary>
            /// Always reports the default pack, because the only pack this context knows is the one
            /// passed in or en-US.
            /// </summary>
            public bool IsDefaultLanguagePack()
            {
                return true;
            }

            public TimeZoneInfo Timezone()
            {
                throw new NotSupportedException();
            }

            public string TimezoneName()
            {
                throw new NotSupportedException();
            }

            public string Host()
            {
                throw new NotSupportedException();
            }

            public HttpContext GetHttpContext()
            {
                throw new NotSupportedException();
            }

            public IConnection Connection { get; }
        }

        /// <summary>
        /// Encrypt the sessionId if necessary
        /// </summary>
        /// <param name="sessionId"> the session id</param>
        /// <param name="connection">
        /// If the table - Security::Logon History#, SessionId field is a secure string field, then
        /// this sessionId passed in should also be encrypted.
        /// The way that it is done for now is doing the metadata retrieval here.
        /// </param>
        /// <returns>the encrypted session id, it can also be the original session id, if SessionId is not a secure string field </returns>
        private static string EncryptSessionId(string sessionId, IConnection connection)
        {
            // Reads the table metadata to learn whether SessionId is stored as a secure string;
            // the wrapper context supplies only what the metadata lookup needs from the
            // connection.
            ISessionContext context = new QueryConnectionSessionContext(connection);
            IFieldMetaData sessionIdField;
            Meta.Readonly.Get<ITableMetaData>("Bradalin_ops_logon_history#", context, connection)
                .Fields.TryGetValue("SessionId", out sessionIdField);
            // When the field is a plain string the id is stored as given, so callers get back the
            // same value they passed.
            if (sessionIdField.DataType != DBDataType.SecureString)
            {
                return sessionId;
            }
            // Encryption is keyed by the connection's application id, so the same session id is
            // expected to yield the stored value for that application.
            try
            {
                return ServiceFactory.GetService<IConfigServiceAPI>()
                    .Encrypt(sessionId, connection.ApplicationID);
            }
            catch
            {
                // Any failure of the config service call is replaced by a general exception with
                // this localized message, so callers see that message rather than the original
                // error.
                throw new Exception(S._S("There is no connection to get the secure key"));
            }
        }

        /// <summary>
        /// Called when a login attempt finishes, successful or not. It opens its own connection for
        /// the login and session and writes the history row; failures are only logged, so login
        /// itself never fails because of history. The info log after the using block is written
        /// whatever the insert outcome, with appId rather than the connection's application id.
        /// </summary>
        public static void OnLogin(ConnectionParams cp, string sessionId, string loginId, string ipAddress, LoginType loginType, string role, int expirationTimeoutMinutes,
            SsoLogin ssoAuthInfo, string appId, bool loginStatus, string userAgent, SsoProviderRecord providerInfo = null)
        {
            // Captured once so the login time and the computed timeout share the same instant.
            DateTime time = DateTime.UtcNow;
            using (IConnection conn = new Connection(cp, Connection.State.NeedOpen, loginId, sessionId))
            {
                // Insert errors are swallowed after a warning so a history problem cannot block
                // the login flow.
                try
                {
                    InsertSession(loginId, sessionId, time, expirationTimeoutMinutes, loginType, role,
                        ipAddress, loginStatus, userAgent, ssoAuthInfo, conn, providerInfo);
                }
                catch (Exception ex)
                {
                    _logger.LogWarn("DAT-LYR-002000", (SubSystemID)LoggingConstants.LoginSubsystem,
                        LoggingContext.FromParameters(conn.ApplicationID, loginId, null, sessionId), ex,
                        $"Error when creating logon history record for session {sessionId}.");
                }
            }
            _logger.LogInfo((SubSystemID)LoggingConstants.LoginSubsystem, LoggingContext.FromParameters(appId, loginId, null, sessionId),
                $"{loginId} logged in; session {sessionId}, type {loginType}, external user id {(ssoAuthInfo == null ? "" : ssoAuthInfo.LoginId)}, external provider {(ssoAuthInfo == null ? "internal" : ssoAuthInfo.ProviderName)}. Error code is {ErrorCode.SuccessfulLogin}");
        }

        /// <summary>
        /// Records the role a user picks after login and returns the number of rows written, or 0
        /// on any error. It needs the row OnLogin created; with none it throws inside the try,
        /// which is logged and turned into 0. If the newest row already has a different non-empty
        /// role, a new role-change row is inserted that copies the session fields; otherwise the
        /// existing row's role is updated in place. For example, a row with role "A" and a
        /// selection of "B" adds a row, while an empty role or "A" again updates the row.
        /// </summary>
        public static int OnRoleSelected(string role, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                string sessionId = context.SessionId();
                try
                {
                    // Find the recently inserted session record
                    Dictionary<string, object> prevSessionInfo = GetPreviousUserSession(sessionId, connection);
                    // An empty dictionary means no logon row matched this session id.
                    if (prevSessionInfo.Count == 0)
                    {
                        throw new Exception(
                            S._S(
                                "Session record was not found. \"RoleSelected\" event should go after \"OnLogin\" event which creates session record."));
                    }

                    bool isNamedLicense = false;
                    string namedLicenseBundle = null;
                    string addOnModules = null;
                    // License details come from the role's access policy; a missing role or a
                    // non-access policy leaves the defaults of not named, no bundle and no
                    // add-ons.
                    IRolePolicyMetaData rolePolicyMetaData = Meta.Readonly.Get<IRolePolicyMetaData>(role, context);
                    AccessPolicyDefinition accessPolicyDefinition = rolePolicyMetaData?.Policy as AccessPolicyDefinition;
                    if (accessPolicyDefinition != null)
                    {
                        isNamedLicense = IsNamedLicense(connection, context.LoginID(), accessPolicyDefinition.BundleName);
                        namedLicenseBundle = accessPolicyDefinition.BundleName;
                        if (accessPolicyDefinition.AllowedAddOns != null)
                        {
                            // Add-ons are stored as one comma-joined string, for example two
                            // modules X and Y become "X,Y".
                            addOnModules = String.Join(",", accessPolicyDefinition.AllowedAddOns);
                        }
                    }

                    int updatedRows;
                    string sessionRole = prevSessionInfo["Role"]?.ToString();
                    // Ordinal comparison, so roles differing only in case count as different and
                    // get their own row.
                    if (!string.IsNullOrEmpty(sessionRole) && string.CompareOrdinal(sessionRole, role) != 0)
                    {
                        // Create new fragment history entry for the selected role
                        DateTime? logoutTime = null;
                        // The stored logout time is read back through its string form; when it
                        // cannot be parsed the new row gets no logout time.
                        if (DateTime.TryParse(prevSessionInfo["LogoutTime"].ToString(), out DateTime logoutTimeTmp))
                        {
                            logoutTime = logoutTimeTmp;
                        }
                        // The new fragment gets a fresh record id and the current time as its
                        // login time, and copies logout type and time, IP, status, user agent and
                        // authentication fields from the previous row. Because it has a later
                        // LoginTime, it becomes the row GetPreviousUserSession returns from now
                        // on.
                        updatedRows = InsertSessionInternal(ODB.NewGuid(context.ApplicationID()),
                            sessionId,
                            prevSessionInfo["UserId"].ToString(),
                            LoginType.RoleChange,
                            role,
                            DateTime.UtcNow,
                            (LogoutType)Enum.Parse(typeof(LogoutType), prevSessionInfo["LogoutType"].ToString()),
                            logoutTime,
                            prevSessionInfo["LoginIP"].ToString(),
                            bool.Parse(prevSessionInfo["LoginStatus"].ToString()),
                            prevSessionInfo["UserAgent"].ToString(),
                            prevSessionInfo["AuthenticationType"].ToString(),
                            prevSessionInfo["ExternalLoginInfo"]?.ToString() ?? string.Empty,
                            isNamedLicense, 
                            namedLicenseBundle,
                            addOnModules,
                            connection);
                        _logger.LogInfo((SubSystemID)LoggingConstants.LoginSubsystem,
                            LoggingContext.FromHttpContext(context.GetHttpContext()),
                            $"Role selected.  Error code is {ErrorCode.RoleSelected}");
                    }
                    else
                    {
                        // Update role in fragment history entry
                        updatedRows = UpdateSessionRole(prevSessionInfo["RecId"].ToString(), role, isNamedLicense, namedLicenseBundle, addOnModules, connection);
                    }

                    // Rows inserted or updated, as reported by Execute.
                    return updatedRows;
                }
                catch (Exception ex)
                {
                    _logger.LogWarn("DAT-LYR-002001", (SubSystemID)LoggingConstants.LoginSubsystem, LoggingContext.FromHttpContext(context.GetHttpContext()), ex,
                        $"Error updating role in logon history for session {sessionId}.");
                    // Any failure, including the missing-record exception above, is logged and
                    // reported as 0 rows.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Marks the newest logon row for the context's session as an explicit logout. It returns
        /// early, after a warning, when no row exists, and it leaves rows an administrator
        /// terminated untouched. Update errors are logged and swallowed. The closing
        /// successful-logout info log is written after a caught error too, but not after either
        /// early return.
        /// </summary>
        public static void OnLogout(ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                string sessionId = context.SessionId();

                try
                {
                    // Fetches only the latest row by LoginTime, so after a role change only that
                    // fragment is closed, unlike UpdateSession which filters by session id alone.
                    Dictionary<string, object> previousSession = GetPreviousUserSession(sessionId, connection);
                    if (previousSession.Count == 0)
                    {
                        _logger.LogWarn("DAT-LYR-002002", (SubSystemID)LoggingConstants.LoginSubsystem,
                            LoggingContext.FromHttpContext(context.GetHttpContext()),
                            $"Unable to update logon history for session id {sessionId} on logout. Record was not found. targetSite: LogonHistory:OnLogout");
                        return;
                    }

                    // A null logout type is treated as 0; the stored value is then compared with
                    // the Terminated value boxed as an int.
                    var tempLogoutType = previousSession["LogoutType"] ?? 0;
                    if (tempLogoutType.Equals((int)LogoutType.Terminated))
                    {
                        //Admin already terminated/logged out the session
                        _logger.LogDebug(string.Format("{0}", ErrorCode.LogonHistoryNotUpdated),
                            (SubSystemID)LoggingConstants.LoginSubsystem,
                            LoggingContext.FromHttpContext(context.GetHttpContext()),
                            $"Unable to update logon history because session id {sessionId} has already terminated by Administrator.  targetSite: LogonHistory:UpdateSession"); //Admin terminated session
                        return;
                    }

                    // One timestamp is used as both last request time and logout time.
                    DateTime requestTime = DateTime.UtcNow;
                    var updatedValues = new Dictionary<string, object>
                    {
                        {"LastRequestTime", requestTime},
                        {"LogoutTime", requestTime},
                        {"LogoutType", (byte) LogoutType.Explicit}
                    };
                    // The new values are copied into the fetched record first, so the display
                    // fields below are computed from the logout state rather than the old one.
                    foreach (var kvp in updatedValues)
                    {
                        previousSession[kvp.Key] = kvp.Value;
                    }

                    // Logout type display is not a part of the db table, but it is essential for other operation below like login history summary.
                    foreach (var kvp in CalculateDisplayFields(previousSession))
                    {
                        updatedValues.Add(kvp.Key, kvp.Value);
                    }

                    // Writes the three changed columns plus the derived display columns in one
                    // update.
                    using (Update update = new Update("Bradalin_ops_logon_history") {Connection = connection})
                    {
                        foreach (var kvp in updatedValues) {
                            update.SetValue(kvp.Key, kvp.Value);
                        }

                        // Restricts the update to the exact row fetched, by its record id.
                        string recId = previousSession["RecId"].ToString();
                        update.AddWhere(d => d.tf["RecId"] == (DataValue) recId);
                        update.Execute();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarn("DAT-LYR-002003", (SubSystemID)LoggingConstants.LoginSubsystem,
                        LoggingContext.FromHttpContext(context.GetHttpContext()),
                        ex,
                        $"Error when updating logon history on logout of session {sessionId}.");
                }
                //Successful logout
                _logger.LogInfo(string.Format("{0}", ErrorCode.SuccessfulLogout),
                    (SubSystemID)LoggingConstants.LoginSubsystem,
                    LoggingContext.FromHttpContext(context.GetHttpContext()),
                    $"{context.LoginID()} logged out; session {context.SessionId()}, external user id {context.SsoLoginId()}.");
            }
        }

        /// <summary>
        /// Builds the full column set for a new logon row, in the shape Insert expects. The session
        /// id is encrypted first. BundleName and AddOnModules are included only when those columns
        /// exist, and event columns only when security history is enabled. Display fields come from
        /// the same values. The base set holds 15 keys, which keeps CalculateDisplayFields from
        /// adding LogoutTimeDisplay to a new row.
        /// </summary>
        private static Dictionary<string, object> PrepareRecord(string recId, string sessionId, string userId,
                                                                LoginType loginType, string role, DateTime loginTime,
                                                                LogoutType logoutType, DateTime? logoutTime,
                                                                string ipAddress,
                                                                bool statusSuccess, string userAgent, string providerType,
                                                                string externalLoginInfo,
                                                                bool isNamedLicense, string bundleName,
                                                                string addOnModules,
                                                                IConnection connection)
        {
            // Encrypted here so every inserted row stores the id in the same form that lookups
            // use.
            sessionId = EncryptSessionId(sessionId, connection);
            var values = new Dictionary<string, object>
            {
                {"RecId", recId},
                {"LoginStatus", statusSuccess},
                {"LoginIP", ipAddress},
                {"UserId", userId},
                {"Role", role},
                {"NamedLicensed", isNamedLicense},
                {"SessionId", sessionId},
                {"LoginTime", loginTime},
                {"LastRequestTime", loginTime},
                {"LoginType", (byte) loginType},
                {"AuthenticationType", providerType},
                {"ExternalLoginInfo", externalLoginInfo},
                {"LogoutType", logoutType},
                {"LogoutTime", logoutTime},
                {"UserAgent", userAgent},                
            };
            // The column check lets the same code write to tables with or without the bundle and
            // add-on columns.
            bool shouldAddBundleInformation = DataLayer.CachedTableQuery.ColumnExists(connection, "Bradalin_ops_logon_history", "BundleName");
            if(shouldAddBundleInformation)
            {
                values.Add("BundleName", bundleName);
            }
            bool shouldAddAddOnInformation = DataLayer.CachedTableQuery.ColumnExists(connection, "Bradalin_ops_logon_history", "AddOnModules");
            if (shouldAddAddOnInformation)
            {
                values.Add("AddOnModules", addOnModules);
            }

            // Logout type display is not a part of the db table, but it is essential for other operation below like login history summary.
            foreach (var kvp in CalculateDisplayFields(values))
            {
                // Adding these to the dictionary being read is possible because
                // CalculateDisplayFields returns a separate dictionary.
                values.Add(kvp.Key, kvp.Value);
            }

            // Add data securioty event info if is supported
            if (SecurityHistoryEnabled(connection))
            {
                // Marks the row as a user-session event. The lookups and updates keyed on session
                // id filter on this same event type when it is enabled, so other event rows for
                // the session are never matched.
                values.Add("EventDate", DateTime.UtcNow);
                values.Add("EventType", SecurityEventType.UserSession.ToString());
            }

            return values;
        }

        /// <summary>
        /// Updates role, named-license flag and, when those columns exist, bundle and add-ons on
        /// the row with the given record id. Returns the rows affected, normally 1 for an existing
        /// record id.
        /// </summary>
        private static int UpdateSessionRole(string recId, string role, bool isNamedLicense, string namedLicenseBundle, string addOnModules, IConnection connection)
        {
            using (var update = new Update("Bradalin_ops_logon_history") { Connection = connection })
            {
                update.SetValue("Role", role);
                update.SetValue("NamedLicensed", isNamedLicense);
                bool shouldAddBundleInformation = DataLayer.CachedTableQuery.ColumnExists(connection, "Bradalin_ops_logon_history", "BundleName");
                if (shouldAddBundleInformation)
                {
                    update.SetValue("BundleName", namedLicenseBundle);
                }
                bool shouldAddAddOnInformation = DataLayer.CachedTableQuery.ColumnExists(connection, "Bradalin_ops_logon_history", "AddOnModules");
                if (shouldAddAddOnInformation)
                {
                    update.SetValue("AddOnModules", addOnModules);
                }

                // Add restriction
                update.AddWhere(r => r.tf["RecId"] == (DataValue)recId);

                // Apply updates
                return update.Execute();
            }
        }

        /// <summary>
        /// Turns the arguments into a full row through PrepareRecord and inserts it, returning the
        /// row count from Execute.
        /// </summary>
        private static int InsertSessionInternal(string recId, string sessionId, string userId,
                                                 LoginType loginType, string role, DateTime loginTime,
                                                 LogoutType logoutType, DateTime? logoutTime, string ipAddress,
                                                 bool statusSuccess, string userAgent, string providerType,
                                                 string externalLoginInfo, 
                                                 bool isNamedLicense, string bundleName, 
                                                 string addOnModules,
                                                 IConnection connection)
        {
            var values = PrepareRecord(recId, sessionId, userId, loginType, role, loginTime, logoutType, logoutTime,
                                       ipAddress, statusSuccess, userAgent, providerType, externalLoginInfo, isNamedLicense, bundleName, addOnModules, connection);

            // Every key from PrepareRecord becomes a column value, so any key added there must
            // match a real column.
            using (var insert = new Insert("Bradalin_ops_logon_history") { Connection = connection })
            {
                foreach (var kvp in values) {
                    insert.SetValue(kvp.Key, kvp.Value);
                }

                // Apply updates
                return insert.Execute();
            }
        }

        /// <summary>
        /// Derives the logout state for a new login row and inserts it with a fresh record id.
        /// License fields start as not named with no bundle or add-ons; OnRoleSelected fills them
        /// in later.
        /// </summary>
        private static void InsertSession(string userId, string sessionId, DateTime time, int expirationTimeoutMinutes,
                                          LoginType loginType, string role, string ipAddress, bool statusSuccess,
                                          string userAgent, SsoLogin ssoLogin, IConnection connection, SsoProviderRecord providerInfo = null)
        {
            // A failed attempt keeps LoginFailed and has no logout time.
            LogoutType logoutType = LogoutType.LoginFailed;
            DateTime? logoutTime = null;
            // A successful login is assumed to end by timeout: for example, a login at 10:00 with
            // 30 minutes gives a logout time of 10:30 and type Timeout, which UpdateSession keeps
            // pushing forward.
            if (statusSuccess)
            {
                logoutType = LogoutType.Timeout;
                logoutTime = time.AddMinutes(expirationTimeoutMinutes);
            }
            // Authentication type is a readable provider name, and the external info is the SSO
            // login id, with the provider URL for non-local providers.
            string providerType = GetProviderTypeString(providerInfo);
            string authInfo = GetAuthenticationDescription(ssoLogin, providerInfo);

            InsertSessionInternal(ODB.NewGuid(connection.ApplicationID), sessionId, userId, loginType, role, time,
                                  logoutType, logoutTime, ipAddress, statusSuccess, userAgent, providerType, authInfo, false, null, null, connection);
        }

        /// <summary>
        /// Looks up the user by LoginId in the identity store table and returns its IsNamedUser
        /// flag; a missing user or a null flag gives false.
        /// </summary>
        private static bool IsNamedLicense(IConnection connection, string userId, string selectedBundle)
        {
            using (Query query = new Query((DataLayer.ObjectTableMap) null) {Connection = connection})
            {
                query.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
                query.AddFields("IsNamedUser");
                query.AddWhere(r => r.tf["LoginId"] == (DataValue) userId);
                // Only the first matching row is used.
                var record = query.Select(r => new
                {
                    IsNamedUser = !r.tf["IsNamedUser"].IsNull() ? r.tf["IsNamedUser"].FetchBool().Value : false,
                }).FirstOrDefault();
                return record?.IsNamedUser ?? false;
            }
        }

        /// <summary>
        /// Converts a timeout in minutes into an absolute expiry. For example, a request at 12:00
        /// with 20 minutes gives 12:20, then delegates to the overload below.
        /// </summary>
        public static void UpdateSession(IConnection connection, string sessionId, DateTime requestTime,
                                         int expirationTimeoutMinutes)
        {
            DateTime expireTime = requestTime.AddMinutes(expirationTimeoutMinutes);
            UpdateSession(connection, sessionId, requestTime, expireTime);
        }

        /// <summary>
        /// Refreshes the session's last request time and expected logout time on each request. It
        /// does nothing when no row exists or an administrator terminated the session, and it
        /// ignores requests older than the recorded last request. All errors are logged as warnings
        /// and not rethrown.
        /// </summary>
        public static void UpdateSession(IConnection connection, string sessionId, DateTime requestTime,
                                         DateTime expirationTime)
        {
            try
            {
                // The newest row is read only to check its state; the update below filters by
                // session id, not by this row's record id.
                Dictionary<string, object> preSessionInfo = GetPreviousUserSession(sessionId, connection);
                if (preSessionInfo.Count == 0)
                {
                    _logger.LogDebug(string.Format("{0}", ErrorCode.LogonHistoryNotUpdated),
                        (SubSystemID)LoggingConstants.LoginSubsystem, ConnectionLoggingContext.Get(connection),
                        $"Unable to update logon history for session id {sessionId}. Record was not found."); //not found message 37
                    return;
                }

                // Same termination check as OnLogout: a null type counts as 0, compared against
                // Terminated as an int.
                var tempLogoutType = preSessionInfo["LogoutType"] ?? 0;
                if (tempLogoutType.Equals((int)LogoutType.Terminated))
                {
                    //Admin already terminated/logged out the session
                    _logger.LogDebug(string.Format("{0}", ErrorCode.LogonHistoryNotUpdated),
                        (SubSystemID)LoggingConstants.LoginSubsystem, ConnectionLoggingContext.Get(connection),
                        $"Unable to update logon history because session id {sessionId} has already terminated by Administrator."); //Admin terminated session
                }
                else
                {
                    // Skips a request stamped earlier than the one already stored, so requests
                    // finishing out of order cannot move the times backwards. For example, a
                    // stored 10:05 and an incoming 10:04 change nothing.
                    var lastRequestTime = preSessionInfo["LastRequestTime"];
                    if (lastRequestTime != null && (DateTime) lastRequestTime > requestTime)
                        return;

                    // Resets the type to Timeout, since an active session is expected to end by
                    // expiry unless logged out.
                    var updatedValues = new Dictionary<string, object>
                    {
                        {"LastRequestTime", requestTime},
                        {"LogoutTime", expirationTime},
                        {"LogoutType", (byte) LogoutType.Timeout}
                    };
                    // Only the logout type display is recomputed; with an expiry in the future it
                    // comes out empty until that time passes.
                    updatedValues.Add("LogoutTypeDisplay", CalculateDisplayLogoutTypeField(updatedValues["LogoutType"], updatedValues["LogoutTime"]));

                    using (Update update = new Update("Bradalin_ops_logon_history") { Connection = connection })
                    {
                        // Update columns
                        foreach (var kvp in updatedValues)
                        {
                            update.SetValue(kvp.Key, kvp.Value);
                        }

                        // Add restriction
                        string encryptedSessionId = EncryptSessionId(sessionId, connection);
                        // Matches on the encrypted id, so every row for this session is refreshed,
                        // including role-change fragments.
                        update.AddWhere(r => r.tf["SessionId"] == (DataValue) encryptedSessionId);

                        // With security history enabled, other event types sharing this session id
                        // are excluded from the update.
                        if (SecurityHistoryEnabled(connection))
                        {
                            var eventType = SecurityEventType.UserSession.ToString();
                            update.AddWhere(r => r.tf["EventType"] == (DataValue) eventType);
                        }

                        // Apply updates
                        update.Execute();
                    }
                }
            }
            catch (Exception ex)
            {
                // Request-time updates never throw to the caller; failures only produce a warning.
                _logger.LogWarn("DAT-LYR-002004", (SubSystemID)LoggingConstants.LoginSubsystem, ConnectionLoggingContext.Get(connection), ex,
                    $"Error when updating logon history for session {sessionId}.");
            }
        }

        /// <summary>
        /// Builds the external-login text stored with the row. Without SSO login info it returns
        /// null. For a local provider it returns the login id alone; otherwise it returns the login
        /// id followed by " at " and the provider URL.
        /// </summary>
        private static string GetAuthenticationDescription(SsoLogin ssoLogin, SsoProviderRecord providerInfo)
        {
            if (ssoLogin == null)
            {
                return null;
            }

            // Reads providerInfo without a null check, so an SSO login must come with its provider
            // record.
            if (providerInfo.ProviderType == ExternalAuthenticationType.Local)
            {
                return ssoLogin.LoginId;
            }
            return $"{ssoLogin.LoginId} at {providerInfo.Url}";
        }

        /// <summary>
        /// No provider record means an internal login, shown as the localized "Internal".
        /// </summary>
        private static string GetProviderTypeString(SsoProviderRecord providerInfo)
        {
            if (providerInfo == null)
            {
                return S._S("Internal");
            }
            return GetProviderTypeString(providerInfo.ProviderType);
        }

        /// <summary>
        /// Maps the external provider type to the stored authentication type text; unlisted types
        /// use the enum name.
        /// </summary>
        private static string GetProviderTypeString(ExternalAuthenticationType providerType)
        {
            switch (providerType)
            {
                case ExternalAuthenticationType.LDAP:
                    return "LDAP";
                case ExternalAuthenticationType.Local:
                    // Local providers are recorded as "OpenID".
                    return "OpenID";
                case ExternalAuthenticationType.SAML:
                    return "SAML";
                default:
                    return providerType.ToString();
            }
        }

        /// <summary>
        /// Derives the human-readable display columns from a record's raw values. It expects
        /// LoginStatus as a bool and LoginType as a boxed byte, since it casts both directly. It
        /// returns a new dictionary, so callers can merge it into the record they passed.
        /// </summary>
        private static IDictionary<string, object> CalculateDisplayFields(IDictionary<string, object> record)
        {
            var values = new Dictionary<string, object>
            {
                ["LoginStatusDisplay"] =
                    ((bool) record["LoginStatus"]
                         ? "Successful login"
                         : "Unsuccessful login attempt")
            };

            string loginTypeDisplay;
            // Unlisted login types are shown as "Unknown".
            switch ((LoginType)(byte) record["LoginType"])
            {
                case LoginType.NewLogin:
                    loginTypeDisplay = "New Login";
                    break;
                case LoginType.Implicit:
                    loginTypeDisplay = "Implicit";
                    break;
                case LoginType.Resumed:
                    loginTypeDisplay = "Resumed";
                    break;
                case LoginType.RoleChange:
                    loginTypeDisplay = "Role change";
                    break;
                default:
                    loginTypeDisplay = "Unknown";
                    break;
            }
            values["LoginTypeDisplay"] = loginTypeDisplay;

            values["LogoutTypeDisplay"] = CalculateDisplayLogoutTypeField(record["LogoutType"], record["LogoutTime"]);

            // Include logout time display field only when it is from database.
            // Otherwise, the logout time should not be changed due to modification of the record in the data layer. 
            if (record.Count <= 12)
            {
                // Only a record of at most 12 entries gets this field, which matches the 12
                // columns GetPreviousUserSession reads. OnLogout only overwrites keys already
                // among those 12, so it stays at 12 and gets LogoutTimeDisplay, while
                // PrepareRecord's 15 or more keys never do.
                values["LogoutTimeDisplay"] = record["LogoutTime"];
            }

            return values;
        }

        /// <summary>
        /// Converts a logout type to its display text; null, LoginFailed and any unlisted type give
        /// an empty string. The value is parsed from its string form, so a boxed enum, byte or int
        /// all work.
        /// </summary>
        private static string CalculateDisplayLogoutTypeField(object logoutType, object logoutTimeObject)
        {
            string logoutTypeDisplay = "";
            if (logoutType != null)
            {
                var tempLogoutType = (LogoutType) Enum.Parse(typeof(LogoutType), logoutType.ToString());
                switch (tempLogoutType)
                {
                    case LogoutType.Explicit:
                        logoutTypeDisplay = "Explicit";
                        break;
                    case LogoutType.Timeout:
                        // A Timeout row shows "Timeout" only once the current UTC time is past its
                        // logout time; a null time counts as the minimum date, so it always shows
                        // "Timeout".
                        var tempLogoutTime = (DateTime?) logoutTimeObject;
                        DateTime logoutTime = tempLogoutTime ?? DateTime.MinValue;
                        if (DateTime.Compare(DateTime.UtcNow, logoutTime) > 0)
                            logoutTypeDisplay = "Timeout";
                        break;
                    case LogoutType.Terminated:
                        logoutTypeDisplay = "Terminated";
                        break;
                }
            }

            return logoutTypeDisplay;
        }

        /// <summary>
        /// Returns the newest logon row for a session as a column-name to value dictionary, or an
        /// empty dictionary when none matches. Callers index it by these column names, so they must
        /// stay in this list.
        /// </summary>
        private static Dictionary<string,object> GetPreviousUserSession(string sessionId, IConnection connection)
        {
            // Note: string[] columns order should be relevant to the Dictionary<string, object> ...["LogoutTime", "LastRequestTime"]
            string[] columns = new [] {
                "RecId", "Role", "UserId", "ExternalLoginInfo",
                "AuthenticationType", "UserAgent", "LoginIP", "LoginStatus",
                "LoginType", "LogoutType", "LogoutTime", "LastRequestTime"
            };
            // Encrypted so the comparison matches the stored form written by PrepareRecord.
            sessionId = EncryptSessionId(sessionId, connection);
            using (Query query = new Query((DataLayer.ObjectTableMap) null) { Connection = connection })
            {
                query.AddTable("Bradalin_ops_logon_history");
                // Top 1 with the descending LoginTime order below picks the most recent row, for
                // example a role-change fragment over the original login row.
                query.Top = 1;
                query.AddFields(columns);
                query.AddWhere(r => r.tf["SessionId"] == (DataValue) sessionId);
                if (SecurityHistoryEnabled(connection))
                {
                    var userSessionEventType = SecurityEventType.UserSession.ToString();
                    query.AddWhere(r => r.tf["EventType"] == (DataValue) userSessionEventType);
                }
                query.AddOrderBy(r => r.tf["LoginTime"], OrderByDirection.Desc);
                var accessList = new Dictionary<string, object>();
                foreach (var record in query)
                {
                    // fill dictionary with field/value pairs
                    foreach (var column in columns)
                    {
                        accessList.Add(column, record.tf[column].GetValue()); 
                    }
                    // Only the first row is copied; the break guards against reading more even if
                    // the query returned several.
                    break;
                }
                // Empty when nothing matched, which every caller checks through Count.
                return accessList;
            }
        }

        /// <summary>
        /// Opens its own connection and reports whether any row for the session has LogoutType
        /// Terminated, checking all rows rather than only the newest.
        /// </summary>
        public static bool IsTerminateRecord(string sessionId, ConnectionParams connectionParam)
        {
            using (IConnection connection = new Connection(connectionParam, Connection.State.Open))
            {
                sessionId = EncryptSessionId(sessionId, connection);
                string[] columns = new[] {
                "LogoutTypeDisplay",
                "LogoutType",
                "LogoutTime",
                "LastRequestTime"
                };
                using (Query query = new Query((DataLayer.ObjectTableMap)null) { Connection = connection })
                {
                    query.AddTable("Bradalin_ops_logon_history");
                    query.AddFields(columns);
                    // The session id compared here is the encrypted form set above.
                    query.AddWhere(r => r.tf["SessionId"] == (DataValue)sessionId && r.tf["LogoutType"] == (DataValue)(int)LogoutType.Terminated);
                    return query.Any();
                }
            }
        }

        /// <summary>
        /// Insert a security event record in the database
        /// </summary>
        /// <param name="securityEvent">The security event to add</param>
        /// <param name="connection">Database connection</param>
        /// <returns></returns>
        public static int InsertEvent(SecurityEvent securityEvent, IConnection connection)
        {
            // Inserts a security event row and returns the rows written; when the table has no
            // EventType column nothing is written and 0 is returned.
            if (!SecurityHistoryEnabled(connection))
            {
                return 0;
            }

            // Prepare the db update query
            using (var insert = new Insert("Bradalin_ops_logon_history") { Connection = connection })
            {
                foreach (var kvp in GetDbValues(securityEvent, connection))
                {
                    insert.SetValue(kvp.Key, kvp.Value);
                }
                // Execute's count is returned unchanged.
                return insert.Execute();
            }
        }

        /// <summary>
        /// Insert an audit event in the database, inferring the audit information from the authorized security event
        /// </summary>
        /// <param name="value">The security event information</param>
        /// <returns></returns>
        public int InsertEvent(AuthorizedSecurityEvent value)
        {
            // The event supplies its own connection, which is disposed once the static insert
            // returns.
            using (IConnection conn = value.GetConnection())
            {
                return SecurityHistoryController.InsertEvent(value, conn);
            }
        }

        /// <summary>
        /// Check if the column containing the security event type exists or not in the table.
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <returns>True if the audit history information is supported</returns>
        public static bool SecurityHistoryEnabled(IConnection connection)
        {
            // The EventType column's presence is what turns security history on; the result is
            // taken from the cached table lookup.
            return CachedTableQuery.ColumnExists(connection, "Bradalin_ops_logon_history", "EventType");
        }

        private static IDictionary<string, object> GetDbValues(SecurityEvent securityEvent, IConnection connection)
        {
            // Base columns for any event; a missing or empty record id is replaced by a fresh one
            // for the connection's application.
            var result = new Dictionary<string, object> 
            {
                { "RecId", String.IsNullOrEmpty(securityEvent.RecId) ? ODB.NewGuid(connection.ApplicationID) : securityEvent.RecId },
                { "EventType", securityEvent.EventType.ToString() },
                { "Message", securityEvent.Message },
                { "UserId", securityEvent.UserId },
                { "EventDate", securityEvent.EventDate }
            };

            // Add extra columns if it is an instance of AuthorizedSecurityEvent
            var authEvent = securityEvent as AuthorizedSecurityEvent;
            if (authEvent != null)
            {
                // Authorized events also record the client IP in the LoginIP column.
                result.Add("LoginIP", authEvent.ClientIp);
            }

            // Add aditional fields to only AuthorizedSecurityEvent class
            var authKeyInfo = securityEvent as AuthorizedSecurityEvent;
            if (authKeyInfo != null)
            {
                // Session id is encrypted the same way as logon rows, so events line up with the
                // session id form used throughout this table.
                var enc = EncryptSessionId(authKeyInfo.GetSessionId(), connection);
                result.Add("SessionId", enc);
                if (!String.IsNullOrEmpty(authKeyInfo.GetLoginId()))
                {
                    // The authorized event's login id replaces the event's own user id whenever it
                    // is non-empty.
                    result["UserId"] = authKeyInfo.GetLoginId();
                }
                result.Add("Role", authKeyInfo.GetCurrentRole());
            }

            // Keys must match table columns, since InsertEvent writes each one directly.
            return result;
        }
    }
}
