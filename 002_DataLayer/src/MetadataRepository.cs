/*
 * Constants for the role table reference, its RoleID field, and the employee LoginID field.
 */
namespace DataLayer
{
	public static class MetadataRepository
	{
		public static class BradalinDefRole
		{
			public const string Id = "Bradalin_def_role#";
			public const string RoleID = "RoleID";
		}

		public static class EmployeeDef
		{
			public const string LoginID = "LoginID";
		}
	}
}
