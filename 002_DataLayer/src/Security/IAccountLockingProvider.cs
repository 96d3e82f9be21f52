/*
 * Source of the locking configuration, the account lock records, and a session context for a
 * client address and user agent.
 */
using System.Collections.Generic;

namespace DataLayer.Security
{
	public interface IAccountLockingProvider
	{
		AccountLockingConfiguration GetConfiguration();
		List<AccountLockInfo> GetAccountsLockInfo();
		ISessionContext GetSessionContext(string userHostAddress, string userAgent);
	}
}
