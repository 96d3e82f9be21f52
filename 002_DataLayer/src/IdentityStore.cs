using System;
using System.Collections.Concurrent;
using System.Linq;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using Mindbox.Data.Linq;
using static DataLayer.CachedTableQuery;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
	/// <summary>
	/// Class to handle interactions with the default internal and external identity stores. Referenced tables are derived
	/// from the tenant <see cref="SetupParameters"/> for the provided <see cref="Connection"/> or <see cref="ISessionContext"/>.
	/// This class/implementation is intended to support the legacy "Mix Contact and Employee" DataTables<br />
	/// <br />
	/// NOTE: This class INTENTIONALLY does NOT implement <see cref="IDisposable"/> nor allow for sharing of <see cref="IConnection">connections</see>.
	/// THIS IS A DEPRECATED CLASS - It WILL BE REMOVED in a future version.
	/// </summary>
	public sealed class IdentityStore : IIdentityStore
	{
		/// <summary>login Id field name</summary>
		public const String LoginIDFieldName = "LoginID";

		/// <summary>primary email field name</summary>
		public const String PrimaryEmailFieldName = "PrimaryEmail";

		/// <summary>is internal field name</summary>
		public const String IsInternalFieldName = "IsInternal";

		/// <summary>internal password field name</summary>
		public const String InternalPasswdFieldName = "Password";

		/// <summary>Internal Password change date time</summary>
		internal const String InternalPwdDateTimeFieldName = "InternalPwdDateTime";

		internal const String TempInternalPasswdFieldName = "TempInternalAuthPassword";

		internal const String TempPasswdDatetimeFieldName = "TempPwdDatetime";

		/// <summary>
		/// The composite store keeps its external-login flag in the IsImported column; the legacy
		/// Profile layout uses IsExternalAuth instead.
		/// </summary>
		internal const String IsExternalFieldName = "IsImported";

		/// <summary>is disabled field name</summary>
		public const String DisabledFieldName = "IsDisabled";

		/// <summary>password expiration field name</summary>
		internal const String PasswordExpirationFieldName = "PasswordExpiration";

		internal const String UserLastExternalLoginIdFieldName = "LastExternalLoginId";

		/// <summary>identity ID field name</summary>
		internal const String IdentityIdFieldName = "id";

		/// <summary>rec ID field name</summary>
		public const String RecIdFieldName = "RecId";

		/// <summary>composite type field name</summary>
		internal const String CompositeTypeFieldName = "CompositeType";

		/// <summary>Contract Table Ref field name</summary>
		internal const String ContractTableRefFieldName = "ContractTableRef";

		/// <summary>Context view ref field name</summary>
		internal const String CompositeViewRefFieldName = "CompositeViewRef";

		/// <summary>Login Lock Type Field Name</summary>
		public const String LockTypeFieldName = "LockType";

		/// <summary>Login Attempt Count Field Name</summary>
		public const String LoginAttemptCountFieldName = "LoginAttemptCount";

		/// <summary>Login Lock Date Field Name</summary>
		public const String LockDateFieldName = "LockDate";

		/// <summary>
		/// Table-ref, user-table-name and connection-keyed store-info entries expire after 15
		/// minutes; the session-keyed store info in GetCachedIdentityStoreInfo uses a default
		/// configuration instead.
		/// </summary>
		private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration { Expiration = TimeSpan.FromMinutes(15) };
		/// <summary>
		/// Once this holds anything other than NotVerified it is returned as is, so an instance
		/// keeps the layout it saw first for its whole lifetime.
		/// </summary>
		private IdentityStoreEnum _storeStatus;
		/// <summary>
		/// Filled only when the composite store exists; legacy tenants get the fixed Profile names
		/// without touching these fields.
		/// </summary>
		private String _currentUserTableName;
		private String _currentUserTableRef;

		// Per tenant objects around the database requests to retrieve configuration values
		private static readonly ConcurrentDictionary<String, Object> _tenantSyncObject = new ConcurrentDictionary<String, Object>();
		/// <summary>
		/// Null when the parameterless constructor is used; every property that checks Exists then
		/// throws ArgumentNullException from GetCachedIdentityStoreInfo.
		/// </summary>
		private readonly ISessionContext _sessionContext;

		// Default values for Identity Store
		private static readonly IdentityStoreInfo _mctIdentityStoreInfo = new IdentityStoreInfo
		{
			StoreExists = true,
			IdentityStoreTableRef = "Bradalin_CompositeContract_Identity#",
			IdentityStoreTableName = "Bradalin_CompositeContract_Identity",
			ContactStoreTableRef = "Bradalin_CompositeContract_Contact#",
			ContactStoreTableName = "Bradalin_CompositeContract_Contact",

			PasswordFieldName = InternalPasswdFieldName,
			IsDisabledFieldName = DisabledFieldName,
			IsInternalFieldName = IsInternalFieldName,
			IsExternalFieldName = IsExternalFieldName,
			LockTypeFieldName = LockTypeFieldName,
			LockDateFieldName = LockDateFieldName,
			LoginAttemptCountFieldName = LoginAttemptCountFieldName,
			LoginIdFieldName = LoginIDFieldName
		};

		/// <summary>
		/// Identity and contact both point at the single Profile table, and four flag columns use
		/// the legacy names.
		/// </summary>
		private static readonly IdentityStoreInfo _legacyIdentityStoreInfo = new IdentityStoreInfo
		{
			StoreExists = false,
			IdentityStoreTableRef = "Profile#Employee",
			IdentityStoreTableName = "Profile",
			ContactStoreTableRef = "Profile#Employee",
			ContactStoreTableName = "Profile",

			PasswordFieldName = "InternalAuthPasswd",
			IsDisabledFieldName = "Disabled",
			IsInternalFieldName = "IsInternalAuth",
			IsExternalFieldName = "IsExternalAuth",
			LockTypeFieldName = LockTypeFieldName,
			LockDateFieldName = LockDateFieldName,
			LoginAttemptCountFieldName = LoginAttemptCountFieldName,
			LoginIdFieldName = LoginIDFieldName
		};

		/// <summary>Constructor for IdentityStore object</summary>
		[Obsolete("Use IdentityStore(ISessionContext sessionContext)")]
		public IdentityStore()
		{
		}

		/// <summary>Constructor for IdentityStore object</summary>
		public IdentityStore(ISessionContext sessionContext)
		{
			_sessionContext = sessionContext;
		}

		/// <summary>Does this store exist?</summary>
		public Boolean Exists
		{
			get
			{
				// The first read resolves the tenant layout; later reads reuse _storeStatus.
				return GetStoreStatus(_sessionContext) == IdentityStoreEnum.Exists;
			}
		}

		/// <summary>Deprecated; returns identity store status</summary>
		[Obsolete("Use Exists")]
		public IdentityStoreEnum IsExist
		{
			get
			{
				return GetStoreStatus(_sessionContext);
			}
		}

		/// <summary>Identity Store table reference</summary>
		public String IdentityStoreTableRef
		{
			get
			{
				// These literals repeat the table names in _mctIdentityStoreInfo and
				// _legacyIdentityStoreInfo, so change both places together.
				return !Exists ? "Profile#Employee" : "Bradalin_CompositeContract_Identity#";
			}
		}

		/// <summary>Identity Store table name</summary>
		public String IdentityStoreTableName
		{
			get
			{
				return !Exists ? "Profile" : "Bradalin_CompositeContract_Identity";
			}
		}

		/// <summary>Current User Table reference</summary>
		public String CurrentUserTableRef
		{
			get
			{
				if (!Exists)
				{
					return "Profile#Employee";
				}

				// Derived from the composite type, for example "Employee" gives "Employee#", and
				// kept for this instance.
				return _currentUserTableRef ?? (_currentUserTableRef = $"{CurrentUserTableName}#");
			}
		}

		/// <summary>Current user table name</summary>
		public String CurrentUserTableName
		{
			get
			{
				if (!Exists)
				{
					return "Profile";
				}

				// Opens its own connection and looks up the session's login; the result is kept
				// per instance and per tenant and login in the shared cache.
				return _currentUserTableName ?? (_currentUserTableName = GetCurrentUserTableName(_sessionContext));
			}
		}

		/// <summary>Contact Store table reference</summary>
		public String ContactStoreTableRef
		{
			get
			{
				return !Exists ? "Profile#Employee" : "Bradalin_CompositeContract_Contact#";
			}
		}

		/// <summary>Contact Store table name</summary>
		public String ContactStoreTableName
		{
			get
			{
				return !Exists ? "Profile" : "Bradalin_CompositeContract_Contact";
			}
		}

		/// <summary>Holds info about the IdentityStore.  If the IdentityStore does not exist, then the legacy (Merge Contact and Employee) info is returned</summary>
		public IdentityStoreInfo IdentitystoreInfo
		{
			get
			{
				return !Exists ? _legacyIdentityStoreInfo : _mctIdentityStoreInfo;
			}
		}

		/// <summary>
		/// Method to get cached identity store info object from tenant setup parameters
		/// </summary>
		public static IdentityStoreInfo GetCachedIdentityStoreInfo(ISessionContext sessionContext)
		{
			if (sessionContext is null)
			{
				throw new ArgumentNullException(nameof(sessionContext));
			}

			// One entry per tenant application ID, shared by every session of that tenant.
			var cacheKey = new HeatCacheKey(HeatCacheItemType.IdentityStoreInfo, sessionContext.ApplicationID()).ToString();
			var tenantSyncObject = _tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => new Object());

			var cachedResult = HeatCacheController.Cache.GetValue<IdentityStoreInfo>(cacheKey);
			// On a miss the entry is built over a fresh connection and stored with a default cache
			// configuration rather than the 15-minute one.
			if (cachedResult is null)
			{
				// Build our info
				cachedResult = BuildIdentityStoreCacheEntry(sessionContext);

				// Set our info in cache
				HeatCacheController.Cache.Insert(cacheKey, cachedResult, new DefaultCacheConfiguration());
			}

			return cachedResult;
		}

		/// <summary>
		/// Method to get cached Employee table reference
		/// </summary>
		public static String GetCachedEmployeeTableRef(ISessionContext sessionContext)
		{
			if (sessionContext is null)
			{
				throw new ArgumentNullException(nameof(sessionContext));
			}

			var cacheKey = new HeatCacheKey(HeatCacheItemType.EmployeeTableRef, sessionContext.ApplicationID()).ToString();
			var tenantSyncObject = _tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => new Object());

			var cachedResult = HeatCacheController.Cache.GetValue<String>(cacheKey);
			// On a miss the Employee view ref is read from the mapping table, falling back to
			// "Profile#Employee".
			if (cachedResult is null)
			{
				// Build our info
				cachedResult = BuildEmployeeTableRefCacheEntry(sessionContext);

				// Set our info in cache
				HeatCacheController.Cache.Insert(cacheKey, cachedResult, _cacheConfig);
			}

			return cachedResult;
		}

		/// <summary>Static method to check if identityStore exists</summary>
		public static Boolean StoreExists(IConnection connection)
		{
			return GetStoreStatus(connection) == IdentityStoreEnum.Exists;
		}

		/// <summary>
		/// Static method to get identity store info, this is a light weight access to setup parameters
		/// </summary>
		public static IdentityStoreInfo GetIdentitystoreInfo(IConnection connection)
		{
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? _legacyIdentityStoreInfo : _mctIdentityStoreInfo;
		}

		/// <summary>Static method to get identityStoreTableRef</summary>
		public static String GetIdentityStoreTableRef(IConnection connection)
		{
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? "Profile#Employee" : "Bradalin_CompositeContract_Identity#";
		}

		/// <summary>Static method to get identityStoreTableName</summary>
		public static String GetIdentityStoreTableName(IConnection connection)
		{
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? "Profile" : "Bradalin_CompositeContract_Identity";
		}

		/// <summary>
		/// Static method to get ContactStoreTableRef.  If the IdenityStore exists, then this is the Identity Store Table,
		/// if the IdentityStore does not exist, then it is the Employee Store Table.
		/// </summary>
		public static String GetContactStoreTableRef(IConnection connection)
		{
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? "Profile#Employee" : "Bradalin_CompositeContract_Contact#";
		}

		/// <summary>
		/// Static method to get ContactStoreTableName.  If the IdenityStore exists, then this is the Identity Store Table,
		/// if the IdentityStore does not exist, then it is the Employee Store Table.
		/// </summary>
		public static String GetContactStoreTableName(IConnection connection)
		{
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? "Profile" : "Bradalin_CompositeContract_Contact";
		}

		/// <summary>
		/// Static method to get userTableRef by external login.
		/// </summary>
		// NOTE: This function is designed to be used during login flow before any login context exists (and/or is complete).
		public static String GetUserTableRefByExternalLogin(String login, IConnection connection)
		{
			// Legacy tenants always get "Profile#Employee", whatever the login.
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ?
				"Profile#Employee" :
				GetUserTableRefByExternalUserLogin(login, connection);
		}

		/// <summary>Static method to get current userTableRef by login ID</summary>
		public static String GetCurrentUserTableRefByLoginId(String loginId, IConnection connection)
		{
			// For a login whose composite type is "Employee" this yields "Employee#".
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? "Profile#Employee" : $"{GetCurrentUserTableName(loginId, connection)}#";
		}

		/// <summary>Static method to get current user table name by login ID</summary>
		public static String GetCurrentUserTableNameByLoginId(String loginId, IConnection connection)
		{
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? "Profile" : GetCurrentUserTableName(loginId, connection);
		}

		/// <summary>Static method to get current user table name by rec ID</summary>
		public static String GetCurrentUserTableNameByRecId(String recId, IConnection connection)
		{
			// The rec ID lookup is not cached and queries the identity table on every call; no
			// matching row gives null.
			return GetStoreStatus(connection) != IdentityStoreEnum.Exists ? "Profile" : GetCurrentUserTableNameByRecIdInternal(recId, connection);
		}

		private IdentityStoreEnum GetStoreStatus(ISessionContext sessionContext)
		{
			if (_storeStatus != IdentityStoreEnum.NotVerified)
			{
				return _storeStatus;
			}

			// Only Exists or NotExist is stored, so the cache is consulted once per instance.
			return _storeStatus = GetCachedIdentityStoreInfo(sessionContext).StoreExists ? IdentityStoreEnum.Exists : IdentityStoreEnum.NotExist;
		}

		/// <summary>
		/// Gets IdentityStore status.
		/// </summary>
		public static IdentityStoreEnum GetStoreStatus(IConnection connection)
		{
			var info = GetCachedIdentityStoreInfo(connection);
			// A null info counts as the legacy layout.
			return info?.StoreExists == true ? IdentityStoreEnum.Exists : IdentityStoreEnum.NotExist;
		}

		private static String GetCurrentUserTableName(ISessionContext sessionContext)
		{
			// The connection lives only for this lookup and is disposed on return.
			using var connection = new Connection(sessionContext);
			return GetCurrentUserTableName(sessionContext.LoginID(), connection);
		}

		private static String GetCurrentUserTableName(String loginId, IConnection connection)
		{
			// If the app ID is not set, cache misses are expected. Getting this item from db every time is okay at that point
			// Specifically this is true for that edge case where people are in FICS before database upgrade (version 23.1)
			// Trying to hit the cache in this instance may lead to string parsing exceptions
			if (connection.ApplicationID is null)
			{
				// Without an application ID no cache key can be formed, so every call queries the
				// database.
				return BuildUserTableNameCacheEntryByLoginId(loginId, connection);
			}

			// The key combines tenant and login; DeleteUserTableNameCache must build the same key
			// to remove this entry.
			var cacheKey = GetUserTableNameCacheKey(loginId, connection.ApplicationID).ToString();
			var tenantSyncObject = _tenantSyncObject.GetOrAdd(connection.ApplicationID, k => new Object());

			var cachedResult = HeatCacheController.Cache.GetValue<String>(cacheKey);
			if (cachedResult is null)
			{
				// Build our value
				cachedResult = BuildUserTableNameCacheEntryByLoginId(loginId, connection);
				// Set cache
				HeatCacheController.Cache.Insert(cacheKey, cachedResult, _cacheConfig);
			}

			return cachedResult;
		}

		/// <summary>
		/// Delete user table name cache
		/// </summary>
		public static void DeleteUserTableNameCache(String loginId, String appId)
		{
			// Builds our key
			var cacheKey = GetUserTableNameCacheKey(loginId, appId);
			// Deletes cache
			HeatCacheController.Cache.Delete(cacheKey.ToString());
		}

		/// <summary>
		/// The lookup and DeleteUserTableNameCache both rely on this key, so its parts and order
		/// must stay identical.
		/// </summary>
		private static HeatCacheKey GetUserTableNameCacheKey(String loginId, String appId)
		{
			return new HeatCacheKey(HeatCacheItemType.IdentityStoreInfo, appId, loginId);
		}

		private static String GetCurrentUserTableNameByRecIdInternal(String recId, IConnection connection)
		{
			using (var q = new Query())
			{
				q.Connection = connection;
				var ddTable = new Table("Bradalin_CompositeContract_Identity");
				q.AddTable(ddTable);
				q.AddField(CompositeTypeFieldName);
				q.AddWhere(r => r.tf[RecIdFieldName] == recId);
				// SingleOrDefault returns null for no row and throws when more than one identity
				// shares the rec ID.
				return q.Select(r => r.tf[CompositeTypeFieldName].FetchString()).SingleOrDefault();
			}
		}

		/// <summary>
		/// This method calculates the userTableRef, based on an external login,
		/// it should be used during login when no login session has been established
		/// </summary>
		private static String GetUserTableRefByExternalUserLogin(String login, IConnection connection)
		{
			using var q = new Query();
			q.Connection = connection;
			q.AddTable(new Table("Bradalin_ExternalLogin", "el"));
			// An external login is tied to an identity through its owner ID matching the identity
			// RecId.
			q.AddJoin("el", new Table("Bradalin_CompositeContract_Identity", "s"), QueryJoinKind.InnerJoin, r => r.tf["el.OwnerId"] == r.tf["s.RecId"]);
			q.AddField("s.CompositeType");
			q.AddWhere(r => r.tf["el.Login"] == login);
			// When no external login matches, the null result plus "#" gives just "#".
			return q.Select(r => r.tf["s.CompositeType"].FetchString()).SingleOrDefault() + "#";
		}

		private static IdentityStoreInfo GetCachedIdentityStoreInfo(IConnection connection)
		{
			// If the app ID is not set, cache misses are expected. Getting this item from db every time is okay at that point
			if (connection.ApplicationID is null)
			{
				// With no application ID the layout is rebuilt from the database on each call.
				return BuildIdentityStoreCacheEntry(connection);
			}

			var cacheKey = new HeatCacheKey(HeatCacheItemType.IdentityStoreInfo, connection.ApplicationID).ToString();
			var tenantSyncObject = _tenantSyncObject.GetOrAdd(connection.ApplicationID, k => new Object());

			var cachedResult = HeatCacheController.Cache.GetValue<IdentityStoreInfo>(cacheKey);
			if (cachedResult is not null)
			{
				return cachedResult;
			}

			cachedResult = BuildIdentityStoreCacheEntry(connection);

			// Cache it
			HeatCacheController.Cache.Insert(cacheKey, cachedResult, _cacheConfig);

			return cachedResult;
		}

		private static IdentityStoreInfo BuildIdentityStoreCacheEntry(ISessionContext context)
		{
			using var connection = new Connection(context);
			return BuildIdentityStoreCacheEntry(connection);
		}

		/// <summary>Method to build identity store cache entry, this method is intended to be used internall within class</summary>
		public static IdentityStoreInfo BuildIdentityStoreCacheEntry(IConnection connection)
		{
			var mctPresent = false;
			// The composite layout is chosen only when the mapping table exists and holds at least
			// one row; a missing or empty mapping table means legacy.
			if (TableExists(connection, "Bradalin_CompositeContract_Mapping"))
			{
				using var q = new Query();
				q.Connection = connection;
				q.AddTable((Table)"Bradalin_CompositeContract_Mapping");
				mctPresent = q.Any();
			}

			return !mctPresent ? _legacyIdentityStoreInfo : _mctIdentityStoreInfo;
		}

		private static String BuildEmployeeTableRefCacheEntry(ISessionContext context)
		{
			using var connection = new Connection(context);
			if (TableExists(connection, "Bradalin_CompositeContract_Mapping"))
			{
				using var q = new Query();
				q.Connection = connection;
				q.AddTable((Table)"Bradalin_CompositeContract_Mapping");
				q.AddField(CompositeViewRefFieldName);
				q.AddWhere(r => r.tf[CompositeTypeFieldName] == "Employee");
				// With several Employee mapping rows the first one returned wins; with none,
				// control falls through to the legacy ref.
				var employeeTableRef = q.Select(r => r.tf[CompositeViewRefFieldName].FetchString()).FirstOrDefault();

				if (employeeTableRef is not null)
				{
					return employeeTableRef;
				}
			}

			return "Profile#Employee";
		}

		private static String BuildUserTableNameCacheEntryByLoginId(String loginId, IConnection connection)
		{
			// Without the mapping table the tenant is legacy, so the combined "Profile" table is
			// the answer.
			if (TableExists(connection, "Bradalin_CompositeContract_Mapping"))
			{
				using var q = new Query();
				q.Connection = connection;
				var ddTable = new Table("Bradalin_CompositeContract_Identity");
				q.AddTable(ddTable);
				q.AddField(CompositeTypeFieldName);
				q.AddWhere(r => r.tf[LoginIDFieldName] == loginId);

				var compositeType = q.Select(r => r.tf[CompositeTypeFieldName].FetchString()).SingleOrDefault();

				// Identities without composit type default to Employee type
				if (compositeType is null)
				{
					return "Employee";
				}

				// Return our result
				return compositeType;
			}

			return "Profile";
		}
	}
}
