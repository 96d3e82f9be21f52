using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Extensions
{
	public static class PermissionsUpdateExtensions
	{
		public static bool IsUpdatable(this Permissions permissions)
		{
			// R: what a user makes without naming its permissions (quick actions, business rules), which its maker may change and delete
			return (permissions & (Permissions.Edit | Permissions.Modify | Permissions.Editable | Permissions.R)) != 0;
		}

		public static bool IsUpdatable(this Permissions? permissions)
		{
			return permissions.HasValue && permissions.Value.IsUpdatable();
		}

		public static bool IsDeletable(this Permissions permissions)
		{
			// Edit: what the designer makes (View | Edit, DesignerController), which its maker may delete
			return (permissions & (Permissions.Delete | Permissions.Edit | Permissions.Editable | Permissions.R)) != 0;
		}

		public static bool IsDeletable(this Permissions? permissions)
		{
			return permissions.HasValue && permissions.Value.IsDeletable();
		}
	}
}
