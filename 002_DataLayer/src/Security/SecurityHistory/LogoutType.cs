/*
 * Reasons for a logout, with fixed values starting at None = 0.
 */
namespace DataLayer.Security.SecurityHistory
{
	public enum LogoutType
	{
		None = 0,
		Explicit = 1,
		Timeout = 2,
		Terminated = 3,
		LoginFailed = 4
	}
}
