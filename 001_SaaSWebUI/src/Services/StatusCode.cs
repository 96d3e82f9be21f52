/*
 * Names HTTP status 403 (Forbidden) as StatusCode.NoAccess.
 */
namespace SaaS.WebUI.Services
{
	public static class StatusCode
	{
		public const int NoAccess = 403;
	}
}
