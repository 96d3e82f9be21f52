using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Extensions
{
	public static class PermissionsUpdateExtensions
	{
		public static bool IsUpdatable(this Permissions permissions)
		{
			return (permissions & (Permissions.Edit | Permissions.Modify | Permissions.Editable)) != 0;
		}

		public static bool IsUpdatable(this Permissions? permissions)
		{
			return permissions.HasValue && permissions.Value.IsUpdatable();
		}

		public static bool IsDeletable(this Permissions permissions)
		{
			return (permissions & (Permissions.Delete | Permissions.Editable)) != 0;
		}

		public static bool IsDeletable(this Permissions? permissions)
		{
			return permissions.HasValue && permissions.Value.IsDeletable();
		}
	}
}
