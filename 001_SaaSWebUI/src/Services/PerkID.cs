/*
 * Fixed integer identifiers for three perks, kept as named constants.
 */
namespace SaaS.WebUI.Services
{
	public static class PerkID
	{
		public const int DummyDisplay = 200;
		public const int SystemConfig = 403;
		public const int MessageAccess = 412;
	}
}
