/*
 * Token kinds numbered from one, so zero names no kind.
 */
namespace CentralConfig.Contract
{
	public enum OIDCTokenType
	{
		AuthorizationCode = 1,
		TokenHandle = 2,
		RefreshToken = 3
	}
}
