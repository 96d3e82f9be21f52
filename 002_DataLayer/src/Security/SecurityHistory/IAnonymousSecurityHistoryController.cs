/*
 * Contract for recording a security event without returning anything.
 */
namespace DataLayer.Security.SecurityHistory
{
	public interface IAnonymousSecurityHistoryController
	{
		void InsertEvent(SecurityEvent value);
	}
}
