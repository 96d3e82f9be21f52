/*
 * Keeps role access policies for enhanced object permissions. BuildAccessPolicy extends a policy
 * with the tables its workspaces reference, which GetWorkspaceTableRefs reads out of each
 * workspace's JSON config. AddDefaultBOPermission builds a policy from the table metadata list.
 * The backup methods store one JSON copy of a role's policy per role id in a rollback table,
 * inserted only when none exists, and read it back for roll back or for copying to another role.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public static class EnhanceAccessPolicy
	{
		/// <summary>
		/// One My Items entry. GetWorkspaceTableRefs reads only its TableRef and the TableRefs of
		/// its direct children.
		/// </summary>
		public class ItemConfig
		{
			public string TableRef { get; set; }
			public string LayoutName { get; set; }
			public List<ItemConfig> SupportedChildTypes { get; set; }
		}

		/// <summary>
		/// Target for deserializing a workspace's whole jsonConfig; the property name must match
		/// the myItemsConfig key tested before deserializing.
		/// </summary>
		public class MyItemsConfig
		{
			public Dictionary<string, ItemConfig> myItemsConfig { get; set; }
		}

		/// <summary>
		/// Changes and returns the policy passed in; that policy must not be null.
		/// </summary>
		public static AccessPolicyDefinition BuildAccessPolicy(IRoleWindowOptions windowOptions, IBrandingOptions brandingOptions, AccessPolicyDefinition policy, ISessionContext sessionContext)
		{
			// With enhanced object permissions a role reaches only the objects its policy names: the objects its workspaces
			// show (and the item types of its My Items workspace) are added with view rights where the policy lacks them.
			if (policy.BusinessObjectRights == null)
			{
				policy.BusinessObjectRights = new Dictionary<string, BusinessObjectRightsMetaData>();
			}

			var workspaces = new List<IWorkspaceConfig>();
			if (windowOptions?.Workspaces != null)
			{
				workspaces.AddRange(windowOptions.Workspaces);
			}
			if (windowOptions?.MobileWorkspaces != null)
			{
				workspaces.AddRange(windowOptions.MobileWorkspaces);
			}

			foreach (var workspace in workspaces)
			{
				foreach (var tableRef in GetWorkspaceTableRefs(workspace))
				{
					// Existing entries are never changed, even ones granting less than view. A ref
					// with no table metadata is skipped, and a repeated ref is added once. Key
					// matching follows the dictionary's comparer, which is case-sensitive for a
					// dictionary created above.
					if (!policy.BusinessObjectRights.ContainsKey(tableRef) && DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext) != null)
					{
						policy.BusinessObjectRights[tableRef] = new BusinessObjectRightsMetaData { Rights = SecurityRight.View, DefaultFieldRights = SecurityRight.View };
					}
				}
			}

			return policy;
		}

		public static AccessPolicyDefinition AddDefaultBOPermission(ISessionContext sessionContext)
		{
			// A new role under enhanced object permissions: no rights by default, every business object named with full rights.
			var policy = new AccessPolicyDefinition
			{
				BusinessObjectRights = new Dictionary<string, BusinessObjectRightsMetaData>(StringComparer.OrdinalIgnoreCase),
				BusinessObjectRowConditions = new Dictionary<string, RowConditionDefinition>(),
				DefaultBusinessObjectRights = SecurityRight.None,
				DefaultBusinessObjectFieldRights = SecurityRight.None,
				ModuleRights = new Dictionary<string, ModuleRightsMetaData>
				{
					["Fusion.Security.System"] = new ModuleRightsMetaData { ItemRights = new Dictionary<string, SecurityRight> { ["RunAdmin"] = SecurityRight.Allow | SecurityRight.NotDeletable } }
				},
				PublishRights = new Dictionary<string, ModuleRightsMetaData>()
			};

			// System tables and pure validation objects get no entry, so they fall back to the
			// None defaults.
			foreach (var table in DataLayer.Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(sessionContext))
			{
				if (!table.PureValidationObject && !table.System)
				{
					policy.BusinessObjectRights[table.TableRef] = new BusinessObjectRightsMetaData { Rights = SecurityRight.RowFull, DefaultFieldRights = SecurityRight.ColumnFull };
				}
			}

			return policy;
		}

		public static void BackupAccessPolicyDefinition(string roleId, ISessionContext sessionContext, AccessPolicyDefinition policy)
		{
			// The first policy of a role is kept: a roll back returns to it.
			if (IsRollBackDefinitionExists(roleId, sessionContext))
			{
				return;
			}

			// Writes the policy as JSON with a UTC timestamp and the caller's login id, with every
			// value passed as a parameter.
			using (var connection = new Connection(sessionContext))
			{
				var command = connection.CreateCommand();
				command.CommandText = "INSERT INTO Frs_def_role_policy_rollback (RoleId, Definition, LastModified, ModifiedBy) VALUES (@roleId, @definition, @lastModified, @modifiedBy)";
				AddParameter(command, "@roleId", roleId);
				AddParameter(command, "@definition", JsonReadWrite.JsonObject.ObjectToJson(policy));
				AddParameter(command, "@lastModified", DateTime.UtcNow);
				AddParameter(command, "@modifiedBy", sessionContext.LoginID());
				command.ExecuteNonQuery();
			}
		}

		public static AccessPolicyDefinition RollBackDefinition(string roleId, ISessionContext sessionContext)
		{
			string definition = LoadRollbackDefinition(roleId, sessionContext);
			if (definition == null)
			{
				throw new InvalidOperationException(S._S("No initial access policy kept for role {0}", roleId));
			}

			return JsonReadWrite.JsonObject.JsonToObject<AccessPolicyDefinition>(definition);
		}

		public static bool IsRollBackDefinitionExists(string roleId, ISessionContext sessionContext)
		{
			return LoadRollbackDefinition(roleId, sessionContext) != null;
		}

		public static void CloneRollbackDefinition(string roleName, string newName, ISessionContext sessionContext)
		{
			string definition = LoadRollbackDefinition(roleName, sessionContext);
			// Nothing is copied when the source has no backup or the target already has one, so an
			// existing backup of newName is never replaced.
			if (definition == null || IsRollBackDefinitionExists(newName, sessionContext))
			{
				return;
			}

			BackupAccessPolicyDefinition(newName, sessionContext, JsonReadWrite.JsonObject.JsonToObject<AccessPolicyDefinition>(definition));
		}
	
		/// <summary>
		/// Lazy iterator: the JSON is parsed only when enumerated. It yields the top-level
		/// objectRef string, then each My Items entry's TableRef and its children's TableRefs, one
		/// level deep; grandchildren are not read. An objectRef of A with an entry B whose child is
		/// C yields A, B, C.
		/// </summary>
		private static IEnumerable<string> GetWorkspaceTableRefs(IWorkspaceConfig workspace)
		{
			if (string.IsNullOrEmpty(workspace?.jsonConfig))
			{
				yield break;
			}

			var config = JsonReadWrite.JsonObject.JsonToDictionary(workspace.jsonConfig);
			if (config.TryGetValue("objectRef", out object objectRef) && objectRef is string tableRef && !string.IsNullOrEmpty(tableRef))
			{
				yield return tableRef;
			}

			if (config.ContainsKey("myItemsConfig"))
			{
				var myItems = JsonReadWrite.JsonSerializer.Instance.Deserialize<MyItemsConfig>(workspace.jsonConfig).myItemsConfig;
				// A null dictionary or null child list is treated as empty.
				foreach (var item in myItems?.Values ?? (IEnumerable<ItemConfig>)new ItemConfig[0])
				{
					if (!string.IsNullOrEmpty(item.TableRef))
					{
						yield return item.TableRef;
					}
					foreach (var child in item.SupportedChildTypes ?? new List<ItemConfig>())
					{
						if (!string.IsNullOrEmpty(child.TableRef))
						{
							yield return child.TableRef;
						}
					}
				}
			}
		}

		private static string LoadRollbackDefinition(string roleId, ISessionContext sessionContext)
		{
			using (var connection = new Connection(sessionContext))
			{
				var command = connection.CreateCommand();
				command.CommandText = "SELECT Definition FROM Frs_def_role_policy_rollback WHERE RoleId = @roleId";
				AddParameter(command, "@roleId", roleId);
				// ExecuteScalar gives null for no row and DBNull for a NULL column, and the cast
				// to string turns both into null, so both count as no backup.
				return command.ExecuteScalar() as string;
			}
		}

		private static void AddParameter(System.Data.Common.DbCommand command, string name, object value)
		{
			var parameter = command.CreateParameter();
			parameter.ParameterName = name;
			// ADO.NET needs DBNull.Value, not null, to send SQL NULL.
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}
	}
}
