/*
 * Answers role, team, user-profile and access-policy questions for a session's tenant through one
 * lazily created instance, which is exposed as both IAuthorization and IUserInfo. Role lookups
 * join a user table to the role assignment and role tables, drop role IDs found in a cached
 * hidden-role list, and can swap in translated display names. User profile data and effective role
 * policies are read from the database only on a cache miss. They are then stored in the shared
 * cache for five minutes, keyed by application ID plus a login ID, a record ID or a role. An
 * effective policy starts from the current role's own policy, folds in each ancestor role's policy
 * up the parent chain, and then merges module rights.
 */
namespace DataLayer.Security.SaaS
{
    using DataLayer.Exceptions;
    using static DataLayer.Meta;
    using static DataLayer.QuerySyntax;
    using DataLayer.Security.AccessRights;
    using MetaDataDefinition;
    using MetaDataDefinition.Attributes;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using ServiceManager.Logging;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using HEAT.Cache;
    using HEAT.Cache.Configuration;
    using System.Linq.Expressions;
    using JsonReadWrite;

    /// <summary>
    /// The constructor is private, so Instance and CachedUserInfo are the only ways to get this
    /// class, and both hand back the same object. Per-user and per-role data lives in the shared
    /// cache, not in instance fields, so this one object serves every tenant.
    /// </summary>
    public class AuthorizationSaaS : IAuthorization, IUserInfo
    {
        /// <summary>
        /// Column name for the org unit link. When a user table's metadata has this field,
        /// BuildUserCacheEntryInternal queries it and fills UserOrgUnitId; otherwise UserOrgUnitId
        /// stays null.
        /// </summary>
        public const string ORGUNITLINKRECID = "OrgUnitLink_RecID";


        /// <summary>
        /// Every cache insert in this class uses this setting: user info, effective policies and
        /// role-name lists. A change to roles or profiles can therefore take up to five minutes to
        /// appear through these methods.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration() { Expiration = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode runs this factory once, even when the
        /// first callers arrive at the same time, so every caller shares a single instance.
        /// </summary>
        private static readonly Lazy<IAuthorization> _instance = new Lazy<IAuthorization>(() =>
        {
            return new AuthorizationSaaS();
        });
        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        private static readonly LogAccess  _logger = new  LogAccess ();

        /// <summary>
        /// GetAllRoleNames registers one object per application ID here with GetOrAdd.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Wraps the combined policy so that one reference-type object per application ID and role
        /// can be stored in the cache. BuildPolicyCacheEntry always sets EffectivePolicy.
        /// </summary>
        private class PolicyCacheEntry
        {
            public AccessPolicy EffectivePolicy;
        }

        /// <summary>
        /// One entry per resolved user, filled from the first matching row of that user's table.
        /// Any column the table's metadata lacks stays null. If no row matches, every string stays
        /// null, including TableRef, and AdditionalValues stays empty.
        /// </summary>
        private class UserInfoCacheEntry
        {
            public string RecId;
            public string TableRef;
            public string UserOrgUnitId;
            public string EmailAddress;
            public string Location;
            public string LocationRecId;
            /// <summary>
            /// Starts out empty so that the additional-value getters can call TryGetValue on it.
            /// BuildUserCacheEntryInternal replaces it whenever its link-field query returns a row.
            /// </summary>
            public Dictionary<string, string> AdditionalValues = new Dictionary<string, string>();
        }

        private AuthorizationSaaS()
        {
        }

        internal static IAuthorization Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        /// <summary>
        /// Returns the same object as Instance, typed as IUserInfo, for callers that only need the
        /// user-profile getters.
        /// </summary>
        public static IUserInfo CachedUserInfo
        {
            get
            {
                return _instance.Value;
            }
        }

        /// <summary>
        /// Takes the login-ID path, so hidden roles are left out and the list comes back ordered by
        /// display name. Each pair's Name is the RoleID.
        /// </summary>
        public IEnumerable<NameDisplayPair> GetCurrentUserRoleNames(ISessionContext context)
        {
            return GetUserRoleIdRecIdNamesByLoginId(context, context.LoginID())
                .Select(r => new NameDisplayPair { Name = r.Name, DisplayName = r.DisplayName }).ToList();
        }

        /// <summary>
        /// Uses the record-ID query, which has no hidden-role filter, so this list can contain
        /// roles that the login-ID methods leave out.
        /// </summary>
        public IEnumerable<NameDisplayPair> GetUserRoleNames(ISessionContext context, string userRecId)
        {
            return GetUserRoleIdRecIdNamesByUserRecId(context, userRecId)
                .Select(r => new NameDisplayPair { Name = r.Name, DisplayName = r.DisplayName }).ToList();
        }

        /// <summary>
        /// Same rows as GetUserRoleNames, but Name carries the role's RecId instead of its RoleID.
        /// Callers can then match against record IDs, such as ParentRole_RecID values.
        /// </summary>
        public IEnumerable<NameDisplayPair> GetUserRoleRecIdNames(ISessionContext context, string userRecId)
        {
            return GetUserRoleIdRecIdNamesByUserRecId(context, userRecId)
                .Select(r => new NameDisplayPair { Name = r.RecId, DisplayName = r.DisplayName }).ToList();
        }

        /// <summary>
        /// Gets the user's table from the identity store by record ID rather than from the session.
        /// It then joins user RecID to assignment SourceID and assignment TargetID to role RecID,
        /// giving one row per assigned role.
        /// </summary>
        public IEnumerable<RoleDataNameDisplayPair> GetUserRoleIdRecIdNamesByUserRecId(ISessionContext context, string userRecId)
        {
            using (var q = new Query())
            {
                using (q.Connection = new Connection(context))
                {
                   
                    // Resolving the table name needs q.Connection, so the connection has to be
                    // assigned by the using statement above before this line runs.
                    q.AddTable(new Table(IdentityStore.GetCurrentUserTableNameByRecId(userRecId, q.Connection), "u"));
                    q.AddJoin("u", new Table("Bradalin_def_role_assignment", "ra"), QueryJoinKind.InnerJoin, r => (r.tf["u.RecID"] == r.tf["ra.SourceID"]));
                    q.AddJoin("ra", new Table("Bradalin_def_role", "r"), QueryJoinKind.InnerJoin, r => r.tf["ra.TargetID"] == r.tf["r.RecID"]);
                    q.AddWhere(r => r.tf["u.RecId"] == userRecId);
                    q.AddFields("r.DisplayName", "r.RoleID", "r.RecId");
                    q.AddOrderBy(r => r.tf["r.DisplayName"]);
                    q.Lock = LockType.NoLock;
                    // ToList reads every row while the connection is still open. Returning the
                    // lazy Select would enumerate after both using blocks have disposed the
                    // connection and the query.
                    return q.Select(r => new RoleDataNameDisplayPair
                    {
                        Name = (string)r.tf["r.RoleID"],
                        DisplayName = (string)r.tf["r.DisplayName"],
                        RecId = (string)r.tf["r.RecId"]
                    }).ToList();
                }
            }
        }

        /// <summary>
        /// Takes the user table from the session's identity store, filters by LoginID and leaves
        /// out hidden roles. The hidden-role filter is added inside the connection block because
        /// GetHiddenRoles keys its cache lookup on that connection's application ID.
        /// </summary>
        public IEnumerable<RoleDataNameDisplayPair> GetUserRoleIdRecIdNamesByLoginId(ISessionContext context, string loginId)
        {
            using (var q = new Query())
            {
                IdentityStore identityStore = new IdentityStore(context);

                q.AddTable(new Table(identityStore.CurrentUserTableName, "u"));
                q.AddJoin("u", new Table("Bradalin_def_role_assignment", "ra"), QueryJoinKind.InnerJoin, r => (r.tf["u.RecID"] == r.tf["ra.SourceID"]));
                q.AddJoin("ra", new Table("Bradalin_def_role", "r"), QueryJoinKind.InnerJoin, r => r.tf["ra.TargetID"] == r.tf["r.RecID"]);
                q.AddWhere(r => r.tf["u.LoginID"] == loginId);
                q.AddFields("r.DisplayName", "r.RoleID", "r.RecId");
                q.AddOrderBy(r => r.tf["r.DisplayName"]);

                using (q.Connection = new Connection(context))
                {
                    var hiddenRolesList = GetHiddenRoles(q.Connection).ToArray();
                    q.AddWhere(r => SQLFunctions.NotIn(r.tf["r.RoleID"], hiddenRolesList));
                    q.Lock = LockType.NoLock;
                    // ToList runs inside the using block for the same reason as in the record-ID
                    // variant: the rows must be read before the connection is disposed.
                    return q.Select(r => new RoleDataNameDisplayPair
                    {
                        Name = (string)r.tf["r.RoleID"],
                        DisplayName = (string)r.tf["r.DisplayName"],
                        RecId = (string)r.tf["r.RecId"]
                    }).ToList();
                }
            }
        }

        /// <summary>
        /// Builds the roles the current user may pick, with branding flags. It starts from the
        /// translated RoleID-to-name map, keeps only the roles whose window options have
        /// RestrictWebUILogin false, and takes the UI flags from each role's branding options.
        /// </summary>
        public IEnumerable<RoleDataNameDisplayPair> GetUserRolewithApplication(ISessionContext context)
        {
            string loginId = context.LoginID();
            string languagePack = context.LanguagePack();
            using (var connection = new Connection(context))
            {
                var roleIdToName = GetUserRolesFromDb(loginId, languagePack, connection);
                var availableRoles = DataLayer.Meta.Readonly
                    .GetAll<IRoleWindowOptions>(context, roleIdToName.Keys.ToArray(), connection)
                    .Where(w => w.RestrictWebUILogin == false).ToList();


                // Fetches branding options only for the distinct BrandingIDs of the roles that
                // were kept, so several roles that share a branding cost a single lookup.
                var bopList = Meta.Readonly.GetAll<IBrandingOptions>(context,
                    availableRoles.Select(w => w.BrandingID).Distinct().ToArray(), connection);
                // First throws InvalidOperationException if no branding options match a role's
                // BrandingID, so every role kept above must have a branding options record.
                // DisplayName is looked up by the role's Id in the map that the window options
                // were fetched with.
                var userRoles = availableRoles.Select(w => new { w, bops = bopList.First(bo => bo.BrandingID == w.BrandingID) })
                    .Select(a => new RoleDataNameDisplayPair()
                    {
                        Name = a.w.Id,
                        DisplayName = roleIdToName[a.w.Id],
                        EnableNewUI = a.bops.EnableNewUI,
                        EnableNewSSLandingPage = a.bops.EnableNewSSLandingPage,
                        SSExtendedRole = a.bops.SSExtendedRole,
                        EnableMobileAnalystUI = a.bops.EnableMobileAnalystUI,
                        SelfServiceRole = a.bops.SelfServiceRole
                    }).ToList();
                return userRoles;
            }
        }

        /// <summary>
        /// Returns RoleID mapped to display name for a login ID, with hidden roles left out. The
        /// user table comes from the identity store info on the connection, not from a session. If
        /// the same RoleID comes from more than one row, for example because two translation rows
        /// match, ToDictionary throws ArgumentException.
        /// </summary>
        public static Dictionary<string, string> GetUserRolesFromDb(string loginId, string languagePack, IConnection connection)
        {
            var identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            string[] hiddenRolesList = GetHiddenRoles(connection).ToArray();

            using (var q = new Query())
            {
            q.AddTable(new Table(identityStoreInfo.IdentityStoreTableName, "u"));
            q.AddJoin("u", new Table("Bradalin_def_role_assignment", "ra"), QueryJoinKind.InnerJoin, r => (r.tf["u.RecID"] == r.tf["ra.SourceID"]));
            q.AddJoin("ra", new Table("Bradalin_def_role", "r"), QueryJoinKind.InnerJoin, r => r.tf["ra.TargetID"] == r.tf["r.RecID"]);
            q.AddWhere(r => r.tf["u.LoginID"] == loginId);
            q.AddWhere(r => SQLFunctions.NotIn(r.tf["r.RoleID"], hiddenRolesList));
            q.AddFields("r.DisplayName", "r.RoleID");
            q.AddOrderBy(r => r.tf["r.DisplayName"]);
            // The left join keeps every role row. A translation only matches when the object name,
            // object type, culture and property match and its stored English text equals the
            // role's current DisplayName. So after a role is renamed, its old translation no
            // longer applies.
            q.AddJoin("r", new Table("Bradalin_def_translations", "translation"), QueryJoinKind.LeftJoin, r =>
                    (r.tf["translation.ObjectName"] == r.tf["r.RoleID"])
                        && (r.tf["translation.ObjectType"] == "Bradalin_def_role_desktops")
                                && (r.tf["translation.Culture"] == languagePack)
                                && (r.tf["translation.PropertyName"] == "DisplayName")
                                && (r.tf["translation.InEnglish"] == r.tf["r.DisplayName"]));
            q.AddField("translation.Translation");
            q.Connection = connection;

            // Falls back to the untranslated name whenever no translation row matched. For
            // example, a role with DisplayName "Administrator" and no matching row for the
            // requested culture maps to "Administrator".
            var result = q.ToDictionary<Record, string, string>(
                    r => r.tf["r.RoleID"].GetString(),
                    r => r.tf["translation.Translation"].FetchString() ?? r.tf["r.DisplayName"].FetchString());

            return result;
            }
        }

        /// <summary>
        /// Same as GetAllRoleNames, including its caching.
        /// </summary>
        public IEnumerable<NameDisplayPair> GetAllDesktopNames(ISessionContext context, string languagePack)
        {
            return GetAllRoleNames(context, languagePack);
        }

        /// <summary>
        /// Caches the full role-name list per application ID and language pack. When languagePack
        /// is empty, the key uses the session's pack instead, so "" and an explicit session pack
        /// share one entry. Without a session or application ID, the database is read every time
        /// and nothing is cached.
        /// </summary>
        public IEnumerable<NameDisplayPair> GetAllRoleNames(ISessionContext sessionContext, string languagePack)
        {
            IEnumerable<NameDisplayPair> retVal = null;
            if (sessionContext != null && !String.IsNullOrEmpty(sessionContext.ApplicationID()))
            {
                string functionName = "GetAllRoleNames";
                HeatCacheKey key;
                if (string.IsNullOrEmpty(languagePack))
                    key = new HeatCacheKey(HeatCacheItemType.FunctionResult, sessionContext.ApplicationID(), functionName, sessionContext.LanguagePack());
                else
                    key = new HeatCacheKey(HeatCacheItemType.FunctionResult, sessionContext.ApplicationID(), functionName, languagePack);

                tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), _ => new object());
                
                retVal = HeatCacheController.Cache.GetValue<IEnumerable<NameDisplayPair>>(key);
                if (retVal == null)
                {
                    // The original languagePack, which may be empty, is passed on.
                    // GetAllDisplayNames replaces an empty value with the session's pack, so the
                    // cached list matches the language in the key.
                    retVal = GetAllRoleNamesFromDB(sessionContext, languagePack);
                    if (retVal != null)
                    {
                        HeatCacheController.Cache.Insert(key, retVal, _cacheConfig);
                    }
                }
            }
            else
            {
                retVal = GetAllRoleNamesFromDB(sessionContext, languagePack);
            }
            return retVal;
        }

        private IEnumerable<NameDisplayPair> GetAllRoleNamesFromDB(ISessionContext context, string languagePack)
        {
            return GetAllDisplayNames<RoleMetaData>(context, languagePack);
        }


        /// <summary>
        /// Returns every role row as RecId, RoleID and DisplayName, with no hidden-role filter and
        /// no ordering.
        /// </summary>
        public IEnumerable<RoleDataNameDisplayPair> GetAllRoles(ISessionContext context)
        {
            using (var q = new Query())
            {
                q.AddTable(new Table("Bradalin_def_role", "r"));
                q.AddFields("r.RecId", "r.RoleID", "r.DisplayName");
                using (q.Connection = new Connection(context))
                {
                    q.Lock = LockType.NoLock;
                    return q.Select(r => new RoleDataNameDisplayPair
                    {
                        RecId = (string)r.tf["r.RecId"],
                        Name = (string)r.tf["r.RoleID"],
                        DisplayName = (string)r.tf["r.DisplayName"]
                    }).ToList();
                }
            }
        }

        /// <summary>
        /// Maps each of the user's team names to its IsServiceDesk flag, matching names
        /// case-insensitively. A caller-supplied connection is used and left open. Otherwise this
        /// method opens its own connection and disposes it in finally.
        /// </summary>
        public IDictionary<string, bool> GetUserTeams(string loginId, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                // Returns an empty map when no metadata exists for the team table, so tenants
                // without teams never build the relationship query below.
                if (Meta.Readonly.Get<ITableMetaData>("StandardUserTeam#", sessionContext, connection) == null)
                    return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                var userTeams = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                var q = new ObjectQuery(sessionContext, false, PasswordFieldBehavior.UI) { Connection = connection };
                // Goes through the user-info cache. On a miss, that path opens its own connection
                // instead of using the connection above.
                var profileTable = GetUserTable(loginId, sessionContext);
                var profile = q.AddTable(profileTable.TableRef);

                string standardUserTeamTableTag = "Rev2";
                string standardTeamTableRef = "StandardUserTeam#";
                // Looks for the relationship key "StandardUserTeam#.Rev2" first. Otherwise it uses
                // the tag of the one relationship whose key targets the team table.
                // SingleOrDefault yields null when there is none and throws when there are
                // several.
                if (!profileTable.Relationships.ContainsKey($"{standardTeamTableRef}.{standardUserTeamTableTag}"))
                    standardUserTeamTableTag =
                        profileTable.Relationships
                            .Keys
                            .Where(k => k.TableRefFromRelationshipKey() == standardTeamTableRef)
                            .Select(k => k.RelationshipTagFromRelationshipKey())
                            .SingleOrDefault(); //Multiple relationships with the same target table is not supported by the core query base.


                var studTable = q.AddRelatedTable("team", standardTeamTableRef, profile, standardUserTeamTableTag);
                q.AddField("team", "Team");
                q.AddField("team", "IsServiceDesk");
                q.AddWhere(r => r.of[profile, "LoginID"] == loginId);

                foreach (var record in q)
                {
                    // A null IsServiceDesk counts as false, so FetchBool().Value is only read when
                    // the column has a value.
                    bool isServiceDesk = !record.of[studTable, "IsServiceDesk"].IsNull()
                                                && record.of[studTable, "IsServiceDesk"].FetchBool().Value;
                    string team = record.of[studTable, "Team"].FetchString();
                    // The map ignores case, so two rows whose team names differ only by case also
                    // count as duplicates and end the call with a DataLayerException.
                    if (userTeams.ContainsKey(team))
                        throw new DataLayerException(S._E("User team {0} has been already added.", team));
                    userTeams.Add(team, isServiceDesk);
                }

                return userTeams;
            }
            finally
            {
                // Disposes the connection only when it was created here, because a caller's
                // connection belongs to the caller.
                if (outerConnection == null)
                    connection.Dispose();
            }
        }

        /// <summary>
        /// Without a login ID or a current role, this returns a new empty AccessPolicy and neither
        /// reads nor fills the cache. Otherwise the policy is shared by every session of the same
        /// application and role.
        /// </summary>
        public AccessPolicy GetEffectivePolicy(ISessionContext context)
        {
            if (String.IsNullOrEmpty(context.LoginID()) || String.IsNullOrEmpty(context.CurrentRole()))
            {
                return new AccessPolicy();
            }

            var retVal = GetCachedPolicy(context);
            return retVal.EffectivePolicy;
        }

        /// <summary>
        /// Uses the identity store's current user table ref whenever the user can't be resolved or
        /// the cached TableRef is empty. This is the case when no user row matched.
        /// </summary>
        public ITableMetaData GetUserTable(string loginId, ISessionContext context)
        {
            var userInfo = GetCachedUserInfo(loginId, context);
            var tableName = string.IsNullOrEmpty(userInfo?.TableRef) ? new IdentityStore(context).CurrentUserTableRef : userInfo.TableRef;

            return DataLayer.Meta.Readonly.Get<ITableMetaData>(tableName, context);
        }

        /// <summary>
        /// Like GetUserTable, but resolves the cached user info by record ID.
        /// </summary>
        public ITableMetaData GetUserTableByRecId(string userRecId, ISessionContext sessionContext)
        {
            Func<UserInfoCacheEntry> getUserInfo = () => BuildUserCacheEntryByRecId(userRecId, sessionContext);
            var userInfo = GetCachedUserInfo(userRecId, getUserInfo, sessionContext);
            var tableName = string.IsNullOrEmpty(userInfo?.TableRef) ? new IdentityStore(sessionContext).CurrentUserTableRef : userInfo.TableRef;

            return DataLayer.Meta.Readonly.Get<ITableMetaData>(tableName, sessionContext);
        }

        public ITableMetaData GetCurrentUserTable(ISessionContext context)
        {
            return GetUserTable(context.LoginID(), context);
        }

        /// <summary>
        /// This getter and the ones below each read one field of the cached entry. They return null
        /// when the user can't be resolved, and also when the resolved table lacks that column.
        /// </summary>
        public string GetUserBusinessObjectType(string loginId, ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(loginId, context);
            return cachedUserInfo?.TableRef;
        }

        public string GetCurrentUserBusinessObjectType(ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(context.LoginID(), context);
            return cachedUserInfo?.TableRef;
        }

        public string GetUserBusinessObjectId(string loginId, ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(loginId, context);
            return cachedUserInfo?.RecId;
        }

        public string GetCurrentUserBusinessObjectId(ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(context.LoginID(), context);
            return cachedUserInfo?.RecId;
        }

        public string GetCurrentUserEmailAddress(ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(context.LoginID(), context);
            return cachedUserInfo?.EmailAddress;
        }

        public string GetCurrentUserOrganizationalUnitId(ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(context.LoginID(), context);
            return cachedUserInfo?.UserOrgUnitId;
        }

        public string GetCurrentUserLocation(ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(context.LoginID(), context);
            return cachedUserInfo?.Location;
        }

        public string GetCurrentUserLocationId(ISessionContext context)
        {
            var cachedUserInfo = GetCachedUserInfo(context.LoginID(), context);
            return cachedUserInfo?.LocationRecId;
        }

        /// <summary>
        /// Tries the key fieldName + "_RecID" first and then fieldName + "_Valid". For fieldName
        /// "Owner", that is "Owner_RecID" and then "Owner_Valid". If neither key exists, the result
        /// is null.
        /// </summary>
        public string GetCurrentUserAdditionalValue(ISessionContext context, string fieldName)
        {
            var cachedUserInfo = GetCachedUserInfo(context.LoginID(), context);
            var additionalValues = cachedUserInfo?.AdditionalValues ?? new Dictionary<string, string>();

            string val;
            if (!additionalValues.TryGetValue($"{fieldName}_RecID", out val))
                additionalValues.TryGetValue($"{fieldName}_Valid", out val);

            return val;
        }

        /// <summary>
        /// Resolves the user by record ID instead of the session login, then does the same two-key
        /// lookup as GetCurrentUserAdditionalValue.
        /// </summary>
        public string GetUserAdditionalValue(ISessionContext context, string userId, string fieldName)
        {
            Func<UserInfoCacheEntry> getUserInfo = () => BuildUserCacheEntryByRecId(userId, context);
            var cachedUserInfo = GetCachedUserInfo(userId, getUserInfo, context);
            var additionalValues = cachedUserInfo?.AdditionalValues ?? new Dictionary<string, string>();

            string val;
            if (!additionalValues.TryGetValue($"{fieldName}_RecID", out val))
                additionalValues.TryGetValue($"{fieldName}_Valid", out val);

            return val;
        }

        /// <summary>
        /// Check-then-build cache access, keyed by application ID and current role.
        /// BuildPolicyCacheEntry never returns null, so every miss ends in an insert that lasts
        /// five minutes.
        /// </summary>
        private static PolicyCacheEntry GetCachedPolicy(ISessionContext context)
        {
            var cacheKey = GetAccessPolicyCacheKey(context.ApplicationID(), context.CurrentRole()).ToString();

            var retVal = HeatCacheController.Cache.GetValue<PolicyCacheEntry>(cacheKey);
            if (retVal == null)
            {
                retVal = BuildPolicyCacheEntry(context);
                if (retVal != null)
                {
                    HeatCacheController.Cache.Insert(cacheKey, retVal, _cacheConfig);
                }
            }
            return retVal;
        }

        private static HeatCacheKey GetAccessPolicyCacheKey(string tenantId, string role)
        {
            return new HeatCacheKey(HeatCacheItemType.AccessPolicy, tenantId, role);
        }
        
        /// <summary>
        /// On a miss, builds the entry by login ID. A null result, meaning no user table name was
        /// found, is not cached, so every call for that user goes back to the database.
        /// </summary>
        private static UserInfoCacheEntry GetCachedUserInfo(string loginId, ISessionContext context)
        {
            var cacheKey = HeatCacheKeyFactory.GetUserInfoKey(context.ApplicationID(), loginId).ToString();
            
            var retVal = HeatCacheController.Cache.GetValue<UserInfoCacheEntry>(cacheKey);
            if (retVal == null)
            {
                retVal = BuildUserCacheEntryByLoginId(loginId, context);

                if (retVal != null)
                {
                    HeatCacheController.Cache.Insert(cacheKey, retVal, _cacheConfig);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Cache access keyed by a record ID. On a miss, the entry is always built through
        /// BuildUserCacheEntryByRecId, and a null result is not cached.
        /// </summary>
        private static UserInfoCacheEntry GetCachedUserInfo(string id, Func<UserInfoCacheEntry> getCacheItemFunction,
            ISessionContext sessionContext)
        {
            var cacheKey = HeatCacheKeyFactory.GetUserInfoKey(sessionContext.ApplicationID(), id).ToString();

            var retVal = HeatCacheController.Cache.GetValue<UserInfoCacheEntry>(cacheKey);
            if (retVal == null)
            {
                retVal = BuildUserCacheEntryByRecId(id, sessionContext);

                if (retVal != null)
                {
                    HeatCacheController.Cache.Insert(cacheKey, retVal, _cacheConfig);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Opens its own connection, asks the identity store which table holds this login ID, and
        /// filters that table by LoginID.
        /// </summary>
        private static UserInfoCacheEntry BuildUserCacheEntryByLoginId(string loginId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var userTableName = IdentityStore.GetCurrentUserTableNameByLoginId(loginId, connection);

                return BuildUserCacheEntryInternal(userTableName,
                    r => r.tf["LoginID"] == loginId, sessionContext, connection);
            }
        }

        /// <summary>
        /// Same as the login-ID builder, but the identity store lookup and the row filter both use
        /// the record ID.
        /// </summary>
        private static UserInfoCacheEntry BuildUserCacheEntryByRecId(string userRecId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var userTableName = IdentityStore.GetCurrentUserTableNameByRecId(userRecId, connection);

                return BuildUserCacheEntryInternal(userTableName,
                    r => r.tf["RecID"] == userRecId, sessionContext, connection);
            }
        }

        /// <summary>
        /// Returns null only when no user table name was found. Field checks run against the
        /// metadata for tableRef, while both queries run against userTableName with the given
        /// filter. An entry is returned even when no row matches.
        /// </summary>
        private static UserInfoCacheEntry BuildUserCacheEntryInternal(string userTableName,
            Expression<Func<Record, bool>> whereStatement, ISessionContext sessionContext, IConnection connection)
        {
            if (String.IsNullOrEmpty(userTableName))
            {
                return null;
            }

            string tableRef;
            if (IdentityStore.StoreExists(connection))
                tableRef = userTableName + "#"; //New experience: Core tables & extensions are merged using CTE statement.
            else
                tableRef = "Profile#Employee"; //Old experience: Core tables & Extensions are used to get user info.


            var tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, connection);

            // Each optional column is queried only when the metadata defines it, so the query
            // never names a field that this user table lacks.
            bool hasOrgUnitLink = tableMetaData.Fields.ContainsKey(ORGUNITLINKRECID);
            //Check extension added and is an validated field.
            bool hasUserEmailAddress = tableMetaData.Fields.ContainsKey("PrimaryEmail");
            // Location needs both the field and its validated-field entry, because the query also
            // reads EmployeeLocation_Valid for LocationRecId.
            bool hasUserLocation = tableMetaData.Fields.ContainsKey("EmployeeLocation") &&
                                   (tableMetaData.ValidatedFields != null &&
                                    tableMetaData.ValidatedFields.ContainsKey("EmployeeLocation"));

            using (var q = new Query { Connection = connection })
            {
                q.AddTable(userTableName);
                q.AddWhere(whereStatement);

                q.AddField("RecId");
                if (hasOrgUnitLink)
                    q.AddField(ORGUNITLINKRECID);
                if (hasUserLocation)
                {
                    q.AddField("EmployeeLocation");
                    q.AddField("EmployeeLocation_Valid");
                }
                if (hasUserEmailAddress)
                    q.AddField("PrimaryEmail");

                // Created before the loop so that a filter that matches nothing still produces an
                // entry. That entry has all-null strings, which the table getters treat as a
                // fallback case.
                var retVal = new UserInfoCacheEntry();
                foreach (var record in q)
                {
                    retVal.RecId = record.tf["RecId"].FetchString();
                    retVal.TableRef = tableRef;
                    retVal.UserOrgUnitId = hasOrgUnitLink ? record.tf[ORGUNITLINKRECID].FetchString() : null;
                    retVal.EmailAddress = hasUserEmailAddress ? record.tf["PrimaryEmail"].FetchString() : null;
                    retVal.Location = hasUserLocation ? record.tf["EmployeeLocation"].FetchString() : null;
                    retVal.LocationRecId = hasUserLocation ? record.tf["EmployeeLocation_Valid"].FetchString() : null;

                    // Only the first matching row is used, so extra rows with the same login or
                    // record ID are ignored.
                    break;
                }

                // An exception in this second query is logged and swallowed. The profile fields
                // set above are kept, and AdditionalValues stays empty.
                try
                {
                    using (var aQuery = new Query { Connection = connection })
                    {
                        aQuery.AddTable(userTableName);
                        aQuery.AddWhere(whereStatement);

                        // Only link fields with a non-null Link are selected, and the same list is
                        // passed to GetAdditionalValues so that every read column was actually
                        // queried.
                        var linkFields = tableMetaData.Fields.Where(p => p.Value.IsLinkField() && p.Value.Link != null)
                            .ToList();
                        foreach (var link in linkFields)
                            aQuery.AddField(link.Value.IdFieldName());

                        foreach (var link in tableMetaData.ValidatedFields)
                            aQuery.AddField(link.Value.ValidatedIdFieldRef);

                        // There is no break here, so if several rows match, the last row's values
                        // end up in AdditionalValues.
                        foreach (var record in aQuery)
                        {
                            retVal.AdditionalValues = GetAdditionalValues(record, linkFields, tableMetaData.ValidatedFields);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Metadata inconsistency error
                    _logger.LogError("DAT-LYR-001800",
                        ServiceManager.Logging.SubSystemID.DataLayer,
                        ServiceManager.Logging.LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), ex,
                        "Metadata inconsistency error");
                }

                return retVal;
            }
        }

        /// <summary>
        /// Keys are link ID field names and validated ID field refs. The indexer overwrites, so
        /// when a name appears in both sets, the validated field's value wins.
        /// </summary>
        private static Dictionary<string, string> GetAdditionalValues(Record r,
            List<KeyValuePair<string, IFieldMetaData>> linkFields,
            IReadOnlyDictionary<string, IValidatedFieldMetaData> validatedFields)
        {
            var retVal = new Dictionary<string, string>();
            foreach (var linkField in linkFields)
                retVal[linkField.Value.IdFieldName()] = r.tf[linkField.Value.IdFieldName()].FetchString();

            foreach (var validatedField in validatedFields)
                retVal[validatedField.Value.ValidatedIdFieldRef] = r.tf[validatedField.Value.ValidatedIdFieldRef].FetchString();
            return retVal;
        }

        /// <summary>
        /// Reads the current role's policy by RoleID, then follows ParentRole_RecID by RecID and
        /// combines each ancestor's policy in turn. For a chain A to B to C, it combines B and then
        /// C. If A has no policy row, it starts from new AccessPolicy(null).
        /// </summary>
        private static PolicyCacheEntry BuildPolicyCacheEntry(ISessionContext context)
        {
            var retVal = new PolicyCacheEntry();
            using (var connection = new Connection(context))
            {
                //Get current role policy (with out inheritance)
                string currentRoleId = context.CurrentRole();
                using (var queryCurrRole = new Query())
                {
                    queryCurrRole.AddTable(new Table("Bradalin_def_role", "r"));
                    queryCurrRole.AddJoin("r", new Table("Bradalin_def_role_policy", "rp"), QueryJoinKind.InnerJoin, r => r.tf["r.RoleID"] == r.tf["rp.RoleID"]);
                    queryCurrRole.AddWhere(r => r.tf["r.RoleID"] == currentRoleId);
                    queryCurrRole.AddFields("r.ParentRole_RecID", "rp.Definition");

                    queryCurrRole.Connection = connection;
                    string parentRoleRecId = null;
                    AccessPolicyDefinition currPolicy = null;
                    // Only the first row is used. Its ParentRole_RecID starts the walk up the
                    // parent chain.
                    foreach (var record in queryCurrRole as IEnumerable<Record>)
                    {
                        parentRoleRecId = (string)record.tf["r.ParentRole_RecID"];
                        string jsonPolicy = record.tf["rp.Definition"].GetString();
                        currPolicy = JsonObject.JsonToObject<RolePolicyMetaData>(jsonPolicy).Policy;
                        break;
                    }

                    retVal.EffectivePolicy = new AccessPolicy(currPolicy);

                    var processed = new HashSet<string>();
                    //Cyclic metadata. Prevent it from infinite looping.
                    while (parentRoleRecId != null && !processed.Contains(parentRoleRecId))
                    {
                        processed.Add(parentRoleRecId);

                        using (var queryParentRole = new Query { Connection = connection })
                        {
                            queryParentRole.AddTable(new Table("Bradalin_def_role", "r"));
                            queryParentRole.AddJoin("r", new Table("Bradalin_def_role_policy", "rp"), QueryJoinKind.InnerJoin, r => r.tf["r.RoleID"] == r.tf["rp.RoleID"]);
                            queryParentRole.AddFields("r.ParentRole_RecID", "rp.Definition");
                            queryParentRole.AddWhere(r => r.tf["r.RecID"] == parentRoleRecId);

                            string nextParentRoleRecId = null;
                            AccessPolicyDefinition parentPolicy = null;

                            // If the parent has no role-plus-policy row, parentPolicy stays null
                            // and so does the next parent ID. Null is then passed to
                            // CombineWithParentPolicy and the walk ends.
                            foreach (var record in queryParentRole as IEnumerable<Record>)
                            {
                                nextParentRoleRecId = (string)record.tf["r.ParentRole_RecID"];
                                string jsonPolicy = (string)record.tf["rp.Definition"];
                                parentPolicy = JsonObject.JsonToObject<RolePolicyMetaData>(jsonPolicy).Policy;
                            }

                            retVal.EffectivePolicy.CombineWithParentPolicy(parentPolicy);

                            parentRoleRecId = nextParentRoleRecId;
                        }
                    }
                }
            }

            // Runs after the connection is disposed. It replaces the combined module rights with
            // the registry's merged data, and the cache stores that result.
            retVal.EffectivePolicy.Definition.ModuleRights = new ModuleSecurityRegistry(context).GetCombinedData(retVal.EffectivePolicy.Definition.ModuleRights, false);

            return retVal;
        }

        /// <summary>
        /// Collects the policy definitions of the user's direct roles and then of their ancestors,
        /// level by level, with no combining. userId is used as the LoginID filter, and only the
        /// keys of the "en-US" name map are used.
        /// </summary>
        public List<AccessPolicyDefinition> GetAllRolePoliciesForUser(string userId, IConnection conn)
        {

            AccessPolicyDefinition currPolicy;
            string jsonPolicy;
            string parentRoleId = null;
            var policies = new List<AccessPolicyDefinition>();
            var ParentRoleIds = new List<string>();
            List<string> RoleIDs;

            var currentUserroles = GetUserRolesFromDb(userId, "en-US", conn);
            RoleIDs = currentUserroles.Select(r => r.Key).ToList();

            using (var queryCurrRole = new Query { Connection = conn })
            {
                queryCurrRole.AddTable(new Table("Bradalin_def_role", "r"));
                queryCurrRole.AddJoin("r", new Table("Bradalin_def_role_policy", "rp"), QueryJoinKind.InnerJoin, r => r.tf["r.RoleID"] == r.tf["rp.RoleID"]);
                queryCurrRole.AddFields("r.ParentRole_RecID", "rp.Definition");
                queryCurrRole.AddWhere(r => SQLFunctions.In(r.tf["r.RoleID"], RoleIDs));

                foreach (var record in queryCurrRole as IEnumerable<Record>)
                {
                    jsonPolicy = record.tf["rp.Definition"].GetString();
                    parentRoleId = (string)record.tf["r.ParentRole_RecID"];
                    currPolicy = JsonObject.JsonToObject<RolePolicyMetaData>(jsonPolicy).Policy;
                    if(parentRoleId!=null)
                        ParentRoleIds.Add(parentRoleId);
                    policies.Add(currPolicy);
                }

                var firstLevelRoles = new HashSet<string>(RoleIDs);
                // Parent IDs from ParentRole_RecID are compared against the direct RoleIDs, and
                // Except also removes duplicate parent IDs.
                ParentRoleIds = ParentRoleIds.Except(firstLevelRoles).ToList();
                //Iterate parent role policies till root;
                while (ParentRoleIds.Count > 0)
                {
                    var tempRoleIds = new List<string>();
                    using (var queryParentRole = new Query { Connection = conn })
                    {
                        queryParentRole.AddTable(new Table("Bradalin_def_role", "r"));
                        queryParentRole.AddJoin("r", new Table("Bradalin_def_role_policy", "rp"), QueryJoinKind.InnerJoin, r => r.tf["r.RoleID"] == r.tf["rp.RoleID"]);
                        queryParentRole.AddFields("r.ParentRole_RecID", "rp.Definition");
                        queryParentRole.AddWhere(r => SQLFunctions.In(r.tf["r.RecID"], ParentRoleIds));

                        AccessPolicyDefinition parentPolicy = null;

                        foreach (var record in queryParentRole as IEnumerable<Record>)
                        {
                            parentRoleId = (string)record.tf["r.ParentRole_RecID"];
                            jsonPolicy = (string)record.tf["rp.Definition"];
                            parentPolicy = JsonObject.JsonToObject<RolePolicyMetaData>(jsonPolicy).Policy;
                            policies.Add(parentPolicy);
                            if(parentRoleId!=null)
                                tempRoleIds.Add(parentRoleId);
                        }

                        // Except returns distinct IDs and removes the IDs just queried. A parent
                        // shared by several roles at one level is therefore queried once at the
                        // next level.
                        tempRoleIds = tempRoleIds.Except(ParentRoleIds).ToList();
                        ParentRoleIds = tempRoleIds;
                    }
                }

                return policies;
            }
        }


        /// <summary>
        /// Copies the lazy sequence into a List inside the using block. Enumerating it after the
        /// return would run the query on a disposed connection.
        /// </summary>
        private static IEnumerable<NameDisplayPair> GetAllDisplayNames<T>(ISessionContext context, string languagePack = "")
            where T : class, new()
        {
            using (var connection = new Connection(context))
            {
                return new List<NameDisplayPair>(GetAllDisplayNames<T>(context, connection, languagePack));
            }
        }

        /// <summary>
        /// Chooses the table and ID fields from MetaDataTypeAttribute, or from the role table with
        /// its hidden-role filter for IRoleMetaData types, and otherwise throws ArgumentException.
        /// The query only runs when the returned sequence is enumerated.
        /// </summary>
        private static IEnumerable<NameDisplayPair> GetAllDisplayNames<T>(ISessionContext context, IConnection connection, string languagePack = "")
            where T : class, new ()
        {
            var q = new Query { Connection = connection, Lock = LockType.NoLock };

            string tableName = null;
            string[] idFields = null;
            var type = typeof(T);

            if (type.GetCustomAttributes(typeof(MetaDataTypeAttribute), false).Length > 0)
            {
                var metaData = (MetaDataTypeAttribute)(type.GetCustomAttributes(typeof(MetaDataTypeAttribute), false)[0]);
                // With a SecondIdField there are two ID columns. The translation join below is
                // then skipped, because it matches on one ID only.
                idFields = String.IsNullOrEmpty(metaData.SecondIdField) ? new[] { metaData.IdField } : new[] { metaData.IdField, metaData.SecondIdField };
                tableName = metaData.TableName;
            }
            else if (typeof(IRoleMetaData).IsAssignableFrom(type))
            {
                tableName = "Bradalin_def_role";
                idFields = new[] { "RoleID" };
                var hiddenRolesList = GetHiddenRoles(connection);
                q.AddWhere((r) => SQLFunctions.NotIn(r.tf["RoleID"], hiddenRolesList.ToArray()));
            }

            if (String.IsNullOrEmpty(tableName) || idFields == null)
            {
                throw new ArgumentException($"Failed to get metadata information from '{type.FullName}'");
            }

            q.AddTable(tableName);
            q.AddFields(idFields);
            q.AddField("DisplayName");
            q.AddOrderBy((r) => r.tf["DisplayName"]);

            // An empty pack becomes the session's pack, and translations are joined only when that
            // pack differs from the session's default pack.
            if (String.IsNullOrEmpty(languagePack))
                languagePack = context.LanguagePack();
            bool localizeValues = (languagePack != context.DefaultLanguagePack());

            if (localizeValues && idFields.Length == 1)
            {
                // The first table's name serves as the join alias, so both the translation
                // condition and the DisplayName reference are prefixed with the actual table name.
                var typeTableName = q.Tables.First().TableName;
                var translationObjectType = typeof(T) == typeof(RoleMetaData) ? "Bradalin_def_role_desktops" : typeTableName;

                q.AddJoin(typeTableName, new Table("Bradalin_def_translations", "translation"), QueryJoinKind.LeftJoin, r =>
                            (r.tf["translation.ObjectName"] == r.tf[typeTableName + "." + idFields[0]])
                            && (r.tf["translation.ObjectType"] == translationObjectType)
                            && (r.tf["translation.Culture"] == languagePack)
                            && (r.tf["translation.PropertyName"] == "DisplayName")
                            && (r.tf["translation.InEnglish"] == r.tf[typeTableName + ".DisplayName"]));

                q.AddField("translation.Translation");
            }
            // The query and connection go in unexecuted; FetchDisplayNames runs the query on the
            // first enumeration.
            return FetchDisplayNames(q, connection, localizeValues);    
        }

        /// <summary>
        /// Reads the hidden role IDs from a configuration cache entry keyed by the connection's
        /// application ID. When that entry is absent, an empty array is returned, so no roles are
        /// filtered. Nothing in this class writes the entry.
        /// </summary>
        public static string[] GetHiddenRoles(IConnection connection)
        {
            var hiddenRoles = new string[0];
            var key = new HeatCacheKey(HeatCacheItemType.Configuration, connection.ApplicationID.ToString(), "_Hiderole_");
            if (HeatCacheController.Cache.Contains(key.ToString()))
                return HeatCacheController.Cache.GetValue<string[]>(key);

            return hiddenRoles;
        }
        
        /// <summary>
        /// Iterator method: the query only executes when a caller enumerates, and using disposes q
        /// when enumeration finishes or stops early. Column 0 is the first ID field and column 1
        /// the next field added.
        /// </summary>
        private static IEnumerable<NameDisplayPair> FetchDisplayNames(Query q, IConnection connection, bool localizeValues)
        {
            q.Connection = connection;
            using (q)
            foreach (var r in q)
            {
                string value = (string)r.tf[1];
                if (localizeValues)
                {
                    string local = (string)r.tf["translation.Translation"];
                    // A null or empty translation keeps the untranslated name from column 1.
                    if (!String.IsNullOrEmpty(local))
                    {
                        value = local;
                    }
                }
                yield return
                    new NameDisplayPair
                    {
                        Name = (string)r.tf[0],
                        DisplayName = value
                    };
            }
        }
    }
}
