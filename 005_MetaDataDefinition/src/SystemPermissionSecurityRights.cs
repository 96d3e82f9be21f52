/*
 * Four booleans for view, edit, delete and global-edit rights.
 */
namespace MetaDataDefinition
{
	public class SystemPermissionSecurityRights
	{
		public bool View { get; set; }
		public bool Edit { get; set; }
		public bool Delete { get; set; }
		public bool GlobalEdit { get; set; }
	}
}
