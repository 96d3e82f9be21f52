/*
 * Serializable description of a script run: tenant, user, role and locale context, script ID,
 * name, parameters as one string, a system flag, and an Interactive or Job mode. The full
 * constructor copies each argument into its property. The empty constructor leaves every property
 * unset, so the mode defaults to Interactive.
 */
using System;

namespace BRADALIN.Integration.Connection
{
	[Serializable]
	public class ScriptDef
	{
		public enum Mode
		{
			Interactive,
			Job
		}

		public ScriptDef()
		{
		}

		public ScriptDef(string tenantId, string userId, string roleId, string locale, string scriptId, Mode executionMode, bool isSystem, string name, string parameters)
		{
			TenantID = tenantId;
			UserID = userId;
			RoleID = roleId;
			Locale = locale;
			ScriptID = scriptId;
			ExecutionMode = executionMode;
			IsSystem = isSystem;
			Name = name;
			Parameters = parameters;
		}

		public string TenantID { get; set; }

		public string UserID { get; set; }

		public string RoleID { get; set; }

		public string Locale { get; set; }

		public string ScriptID { get; set; }

		public Mode ExecutionMode { get; set; }

		public bool IsSystem { get; set; }

		public string Name { get; set; }

		public string Parameters { get; set; }
	}
}
