/*
 * Tests the Create bit. Read|Create and AllOps give true, while None and a null nullable value
 * give false.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public static class PermissionsExtensions
	{
		public static bool IsCreatable(this Permissions permissions)
		{
			return (permissions & Permissions.Create) == Permissions.Create;
		}

		public static bool IsCreatable(this Permissions? permissions)
		{
			return permissions.HasValue && permissions.Value.IsCreatable();
		}
	}
}
