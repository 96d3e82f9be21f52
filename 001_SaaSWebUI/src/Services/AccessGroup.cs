/*
 * Holds the access group code Admin as a compile-time integer constant shared by the services
 * namespace.
 */
namespace SaaS.WebUI.Services
{
	public static class AccessGroup
	{
		public const int Admin = 403;
	}
}
