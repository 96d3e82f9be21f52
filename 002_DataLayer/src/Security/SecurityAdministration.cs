using System;
using System.Linq;
using static DataLayer.QuerySyntax;
using HEAT.Legacy.Authentication.Sso;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.Concurrent;
using static DataLayer.Meta;
using Writable = MetaDataDefinition.Revisions.R1.Writable;
using HEAT.Cache;
using HEAT.Cache.Configuration;

namespace DataLayer.Security
{
	public static class SecurityAdministration
	{
		static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration{ Expiration = TimeSpan.FromMinutes(5) };
		static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();
		const string FRAMING_CONFIG = "FramingConfiguration";

        static readonly HashSet<string> InternalLoginIds =
            new HashSet<string>(
                GetInternalLoginIds(),
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        ///  it is checking to see that the user (loginId) is the internal user. This logic is used
        ///  in Fortify fix C# System Information Leak.
        /// </summary>
        /// <param name="loginId">loginId is login user id.</param>
        /// <returns>true/false if the user is the internal user.</returns>
        public static bool IsInternalLoginId(string loginId)
        {
            return !string.IsNullOrEmpty(loginId)
                && InternalLoginIds.Contains(loginId);
        }

        /// <summary>
        /// Return the internal login Ids.
        /// </summary>
        /// <returns>the internal login Ids.</returns>
        public static string[] GetInternalLoginIds()
        {
            return new[]
            {
                "admin", "InternalServices",
                "ipcm", "self.service",
                "bradalin.admin",
            };
        }

	    static readonly HashSet<string> InternalAdminLoginIds =
	        new HashSet<string>(
	            GetInternalAdminLoginIds(),
	            StringComparer.OrdinalIgnoreCase);

	    /// <summary>
	    /// Checks to see that the user (loginId) is the internal user designed with administrative privileges
	    /// </summary>
	    /// <param name="loginId">loginId is login user id.</param>
	    /// <returns>true/false if the user is the internal user.</returns>
	    public static bool IsInternalAdminLoginId(string loginId)
	    {
	        return !string.IsNullOrEmpty(loginId)
	            && InternalAdminLoginIds.Contains(loginId);
	    }

	    /// <summary>
	    /// Returns the internal login Ids with admin privileges.
	    /// </summary>
	    /// <returns>the internal login Ids with administrative privilages</returns>
	    public static string[] GetInternalAdminLoginIds()
	    {
	        return new[]
	        {
	            "InternalServices",
	            "ipcm", "bradalin.admin"
	        };
	    }

		static readonly HashSet<string> SystemPasswordHashTables =
			new HashSet<string>(
				GetSystemPasswordHashTables(),
				StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Returns the names of Bradalin tables containing a PasswordHash column that have been designated as well known.
		/// </summary>
		/// <returns>the names of Bradalin tables containing a PasswordHash column that have been designated as well known.</returns>
		public static string[] GetSystemPasswordHashTables()
		{
			return new[]
			{
				"Profile",
				"Bradalin_CompositeContract_Identity",
				"Employee",
				"ExternalContact",
				"Bradalin_def_integration_sap_identity",				
			};
		}

		/// <summary>
		/// Checks to see that the Bradalin tables containing a PasswordHash column has been designated as well known.
		/// </summary>
		/// <returns>true/false if the given table name is well known table.</returns>
		public static bool IsSystemPasswordHashTable(string tableName)
		{
			return !string.IsNullOrEmpty(tableName)
				&& SystemPasswordHashTables.Contains(tableName);
		}

		static readonly HashSet<string> AdminRoles =
            new HashSet<string>(
                GetAdminRoles(),
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Check if the role is the well know admin role.
        /// </summary>
        /// <param name="role">role.</param>
        /// <returns>true/false is the role is well known admin role.</returns>
	    public static bool IsAdminRole(string role)
	    {
	        return !string.IsNullOrEmpty(role)
	            && AdminRoles.Contains(role);
	    }
        /// <summary>
        /// Check if the role is the admin role.
        /// </summary>
        /// <param name="role">role.</param>
        /// <returns>is the role is admin </returns>
	    public static bool IsProductAdministrator(string role)
	    {
	        const string ExpectedAssetAdminRoleName = "dallelix_AssetAdministrator"; 
	        return !string.IsNullOrEmpty(role) 
				&& ( string.Compare(role, ExpectedAssetAdminRoleName, true) == 0 || AdminRoles.Contains(role));
	    }

        /// <summary>
        /// Returns the names of roles that have been designated as well known user roles.
        /// </summary>
        /// <returns>the names of well known user roles.</returns>
        public static string[] GetAdminRoles()
        {
            return new[]
            {
                "Admin",
                "EssentialsAdmin",
            };
        }

        /// <summary>
        /// This is used only by the producton support tool.
        ///  instead of selecting the MAx(Recid) like it is currently doing, 
        ///  the getAdminRoleIdRecIdName should pick the DataLayer.Security.SecurityAdministration.PickAdminRole(RoleDataNameDisplayPair[])
        /// </summary>
        /// <param name="connection">connection.</param>
        /// <returns>role.</returns>
        public static RoleDataNameDisplayPair GetAdminRoleIdRecIdName(IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentException("connection");
            }

            using (var query = new Query((ObjectTableMap)null) { Connection = connection })
            {
                query.AddTable("Bradalin_def_role");
                query.AddWhere(r => DataLayer.SQLFunctions.In(r.tf["RoleID"], AdminRoles));
                query.AddFields("RoleID", "DisplayName", "RecId");
        
                RoleDataNameDisplayPair[] roles = query.Select(r=> new RoleDataNameDisplayPair
                {
                    Name = (string)r.tf["RoleID"],
                    DisplayName = (string)r.tf["DisplayName"],
                    RecId = (string) r.tf["RecId"]
                }).ToArray();

                if(roles == null || roles.Length == 0)
                {
                    return null;
                }

                if(roles.Length == 1)
                {
                    return roles[0];
                }

                for (int i = 0; i < roles.Length; i++)
                {
                    if(string.Compare(roles[i].Name, "Admin") == 0)
                    {
                        return roles[i];
                    }
                }

                Array.Sort(roles, (l,r) => StringComparer.InvariantCultureIgnoreCase.Compare(l.Name, r.Name));
                return roles[0];
            }
        }
        /// <summary>
        /// Returns the admin role id.
        /// </summary>
        /// <param name="connection">connection.</param>
        /// <returns>role.</returns>
        public static string GetAdminRole(IConnection connection)
        {
            RoleDataNameDisplayPair roleNameRecId = GetAdminRoleIdRecIdName(connection);
            return roleNameRecId?.Name;

        }
        /// <summary>
        ///  Returns the role name given a sessioncontext and userid
        /// </summary>
        /// <param name="sessionContext">sessionContext.</param>
        /// <param name="userId">userId.</param>
        /// <returns>Role name.</returns>
        public static RoleDataNameDisplayPair GetAdminRoleName(ISessionContext sessionContext, string userId)
		{
			if (sessionContext.LoginID() == "InternalServices")
			{
                using (var connection = new DataLayer.Connection(sessionContext))
                {
                    return GetAdminRoleIdRecIdName(connection);
				}
			}

            var roles = Authorization.GetUserRoleIdRecIdNamesByLoginId(sessionContext, userId);
            return PickAdminRole(roles?.ToArray());
		}
		/// <summary>
		/// pick a role from a list of roles assigned to a user
		/// return null if there is no acceptable role to pick
		/// </summary>
		/// <param name="roles"></param>
		/// <returns></returns>
		public static NameDisplayPair PickAdminRole(NameDisplayPair[] roles)
		{
			if (roles == null) return null;
			NameDisplayPair pickRole = null;
			foreach (NameDisplayPair role in roles)
			{
				// return on admin - most powerful role
				if (string.Compare(role.Name, "Admin", true) == 0)
					return role;
				if (IsAdminRole(role.Name))
				{
					// pick the first acceptable admin role
					pickRole = role;
				}
			}
			return pickRole;
            }
        public static RoleDataNameDisplayPair PickAdminRole(RoleDataNameDisplayPair[] roles)
            {
            if (roles == null) return null;
            RoleDataNameDisplayPair pickRole = null;
            foreach (RoleDataNameDisplayPair role in roles)
                {
                // return on admin - most powerful role
                if (string.Compare(role.Name, "Admin", true) == 0)
                    return role;
                if (IsAdminRole(role.Name))
                    {
                    // pick the first acceptable admin role
                        pickRole = role;
                    }
                }
            return pickRole;
		}
		public static IAccessPolicyDefinition GetRolePolicyReadOnly(string roleID, ISessionContext ctx, IConnection connection)
				{
			var policy  = Readonly.Get<IRolePolicyMetaData>(roleID, ctx, connection);
					if (policy != null)
					{
						return policy.Policy;
					}
			return null;
				}
		public static AccessPolicyDefinition GetRolePolicy(string roleID, ISessionContext ctx, IConnection connection)
		{
			var policy  = Writable.Get<RolePolicyMetaData>(roleID, ctx, connection);
			if (policy != null)
			{
				return policy.Policy;
			}
			return null;
		}

        /// <summary>
        /// Sets the role policies and updates the database. 
        /// </summary>
        /// <param name="roleID">The given role ID.</param>
        /// <param name="policy">The created policy definition.</param>        
        /// <param name="ctx">Session context.</param>
        public static void SetRolePolicy(string roleID, AccessPolicyDefinition policy, ISessionContext ctx, IConnection connection)
        {
            var policyMetaData = new RolePolicyMetaData
            {
                Policy = policy,
                RoleID = roleID
            };

            if (Readonly.Get<RolePolicyMetaData>(roleID, ctx) == null)
            {
                // Add new role policy to the Bradalin_def_role_policy table
                Meta.Writable.Insert(policyMetaData, ctx, connection);
            }
            else
            {
                Writable.Update(policyMetaData, ctx, connection);
            }

            ResetCachedUserAccessPolicy(ctx.ApplicationID(), roleID);
        }

        /// <summary>
        /// Deletes role policy from policy definitions in database and returns updated list of policy definitions.
        /// </summary>
        /// <param name="roleID">The given role ID.</param>
        /// <param name="ctx">Session context.</param>
        /// <param name="connection">IConnection.</param>
        /// <returns>The list containing RoleIDs and their corresponding policies.</returns>
        public static List<KeyValuePair<string, AccessPolicyDefinition>> DeleteRolePolicy(string roleID, ISessionContext ctx, IConnection connection)
        {
            Meta.Writable.Delete<RolePolicyMetaData>(roleID, ctx, connection);

            using (var query = new Query((ObjectTableMap)null) { Connection = connection })
            {
                query.AddTable(new Table("Bradalin_def_role_policy", "rp"));
                query.AddFields("rp.RoleID");
                query.AddFields("rp.Definition");

                List<KeyValuePair<string, AccessPolicyDefinition>> ppList = new List<KeyValuePair<string, AccessPolicyDefinition>>();

                foreach (var rec in query)
                {
                    var policyMetaData = JsonReadWrite.JsonObject.JsonToObject<RolePolicyMetaData>((string)rec.tf["rp.Definition"]);
                    if (policyMetaData.Policy.GrantAllowRoles != null)
                    {
                        if (policyMetaData.Policy.GrantAllowRoles.Exists(s => s == roleID))
                        {
                            // If the policies contains the deleted role we need to remove the Role list reference from the policy
                            policyMetaData.Policy.GrantAllowRoles.Remove(roleID);
                            ppList.Add(new KeyValuePair<string, AccessPolicyDefinition>((string) rec.tf["rp.RoleID"],
                                policyMetaData.Policy));
                        }
                    }
                }

                ResetCachedUserAccessPolicy(ctx.ApplicationID(), roleID);

                return ppList;
            }
        }

        private static void ResetCachedUserAccessPolicy(string tenantId, string roleId)
        {
            var cacheRule = new HeatCacheResetRule(tenantId, HeatCacheItemType.BRADALIN_ACCESS_POLICY);
            HeatCacheController.Cache.ResetCache(new[] { cacheRule });

            // We need to remove the role from the cache
            HeatCacheController.Cache.Delete(Modularization.ModuleMetaDataFilter.MakeCacheKey(tenantId, roleId));
        }

        /// <summary>
        /// Returns saved value of HiddenFrameContent setting from database or default false value if setting is not yet specified.
        /// </summary>
        public static bool GetFramingConfiguration(string tenantId, ConnectionParams cp)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new ArgumentNullException(nameof(tenantId));
            }

            var checkIfFramingEnabled = ReadFramingConfiguration(cp);
            return GetFramingConfiguration(tenantId, () => new Ref<bool>(checkIfFramingEnabled));
        }

        /// <summary>
        /// Returns saved value of HiddenFrameContent setting from cache or from DB via func if necessary.
        /// </summary>
        public static bool GetFramingConfiguration(string tenantId, Func<Ref<bool>> checkIfFramingEnabled)
        {
            var key = HeatCacheKeyFactory.GetTenantSettingsKey(tenantId, HeatCacheKeyFactory.TenantSettingsType.AuthSecuritySettings).ToString();
            var value = HeatCacheController.Cache.GetValue<string>(key);

            if (value == null)
            {
                value = checkIfFramingEnabled().Value.ToString();
                HeatCacheController.Cache.Insert(key, value, _cacheConfig);
            }

            return bool.Parse(value);
        }

        /// <summary>
        /// Returns saved value of HiddenFrameContent setting from database.
        /// </summary>
        public static bool ReadFramingConfiguration(ConnectionParams connectionParams)
        {
            using (var connection = new Connection(connectionParams, Connection.State.Open))
            {
                // Fetch if HiddenFrameContent is enabled or not from the Bradalin_SystemSetting table
                object settingsObj = SystemSettingsController.Get(connection, "Browser", "EnableFraming");
                return settingsObj is bool && (bool) settingsObj;
            }

        }

        ///<summary>
        /// Updates HiddenFrameContent setting (AllowFraming) with the given boolean value.
        ///</summary>
        public static void SetFramingConfiguration(ISessionContextEx sessionContext,
            ChangeLogState changeLogState,
            bool enableFraming)
        {
            SetFramingConfigurationInternal(sessionContext, changeLogState, enableFraming);
            var tenantIdCacheKey = HeatCacheKeyFactory.GetTenantSettingsKey(sessionContext.ApplicationID(), HeatCacheKeyFactory.TenantSettingsType.AuthSecuritySettings);
            HeatCacheController.Cache.Delete(tenantIdCacheKey);
        }

        static void SetFramingConfigurationInternal(ISessionContextEx sessionContext,
            ChangeLogState changeLogState,
            bool enableFraming)
        {
            // Updates HiddenFrameContent status in the Bradalin_SystemSetting table
            SystemSettingsController.Update(sessionContext, changeLogState, "Browser", "EnableFraming", enableFraming);
        }
    }

}
