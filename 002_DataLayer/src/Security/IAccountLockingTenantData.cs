/*
 * Read-only view of a tenant's locking configuration and its account lock records.
 */
using System.Collections.Generic;

namespace DataLayer.Security
{
	public interface IAccountLockingTenantData
	{
		AccountLockingConfiguration Configuration { get; }
		List<AccountLockInfo> AccountsLockInfo { get; }
	}
}
