/*
 * Contract for recording an authorized security event; InsertEvent returns an int.
 */
namespace DataLayer.Security.SecurityHistory
{
	public interface IAuthorizedSecurityHistoryController
	{
		int InsertEvent(AuthorizedSecurityEvent value);
	}
}
