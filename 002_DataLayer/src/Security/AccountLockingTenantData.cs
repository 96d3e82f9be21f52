/*
 * Serializable tenant bundle of locking configuration and per-account lock records; the list
 * starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Security
{
	[Serializable]
	public class AccountLockingTenantData : IAccountLockingTenantData
	{
		public AccountLockingConfiguration Configuration { get; set; }
		public List<AccountLockInfo> AccountsLockInfo { get; set; } = new List<AccountLockInfo>();
	}
}
