using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public static class EnhanceAccessPolicy
	{
		public class ItemConfig
		{
			public string TableRef { get; set; }
			public string LayoutName { get; set; }
			public List<ItemConfig> SupportedChildTypes { get; set; }
		}

		public class MyItemsConfig
		{
			public Dictionary<string, ItemConfig> myItemsConfig { get; set; }
		}

		public static AccessPolicyDefinition BuildAccessPolicy(IRoleWindowOptions windowOptions, IBrandingOptions brandingOptions, AccessPolicyDefinition policy, ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public static AccessPolicyDefinition AddDefaultBOPermission(ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public static void BackupAccessPolicyDefinition(string roleId, ISessionContext sessionContext, AccessPolicyDefinition policy)
		{
			throw new NotImplementedException();
		}

		public static AccessPolicyDefinition RollBackDefinition(string roleId, ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public static bool IsRollBackDefinitionExists(string roleId, ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public static void CloneRollbackDefinition(string roleName, string newName, ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}
	}
}
