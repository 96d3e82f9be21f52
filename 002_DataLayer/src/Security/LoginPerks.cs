/*
 * Exposes SessionPerks.BradalinAdministrator as an int constant for comparisons against integer
 * perk values.
 */
namespace DataLayer.Security
{
	public static class LoginPerks
	{
		public const int BRADALINAdmin = (int)SessionPerks.BradalinAdministrator;
	}
}
