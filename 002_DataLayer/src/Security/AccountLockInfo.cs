/*
 * Serializable lock record for one login: lock type, lock date and failed logon count, with
 * IsUpdated marking that something changed. The mutators set IsUpdated only when a value actually
 * changes, except IncrementLogonCounter, which always sets it. IsAccountLocked combines a hard
 * lock, which never expires here, with a soft lock that lasts SoftLockPeriod minutes from
 * LockDate.
 */
using System;

namespace DataLayer.Security
{
	[Serializable]
	public class AccountLockInfo
	{
		public AccountLockInfo()
		{
		}

		public AccountLockInfo(string loginId)
			: this(loginId, LockType.None, null, 0)
		{
		}

		public AccountLockInfo(string loginId, LockType lockType, DateTime? lockDate, int logonAttemptsCount)
		{
			LoginId = loginId;
			LockType = lockType;
			LockDate = lockDate;
			LogonAttemptsCount = logonAttemptsCount;
		}

		public string LoginId { get; set; }

		public LockType LockType { get; set; }

		public DateTime? LockDate { get; set; }

		public int LogonAttemptsCount { get; set; }

		public bool IsUpdated { get; private set; }

		public void SetLockState(LockType lockType, DateTime? lockDate)
		{
			if (LockType != lockType || LockDate != lockDate)
			{
				LockType = lockType;
				LockDate = lockDate;
				IsUpdated = true;
			}
		}

		public void IncrementLogonCounter()
		{
			LogonAttemptsCount++;
			IsUpdated = true;
		}

		public void ResetLogonCounter()
		{
			if (LogonAttemptsCount != 0)
			{
				LogonAttemptsCount = 0;
				IsUpdated = true;
			}
		}

		public bool IsAccountHardLocked()
		{
			return LockType == LockType.Hard || LockType == LockType.BruteForceLock;
		}

		public bool IsAccountSoftLocked(AccountLockingConfiguration configuration)
		{
			if (LockType != LockType.Soft)
			{
				return false;
			}
			// Without a lock date or a configuration, a soft lock is treated as still active.
			if (LockDate == null || configuration == null)
			{
				return true;
			}
			// For example, a soft lock set at 10:00 UTC with a period of 5 stays in force until
			// 10:05 UTC, measured against DateTime.UtcNow.
			return LockDate.Value.AddMinutes(configuration.SoftLockPeriod) > DateTime.UtcNow;
		}

		public bool IsAccountLocked(AccountLockingConfiguration configuration)
		{
			return IsAccountHardLocked() || IsAccountSoftLocked(configuration);
		}
	}
}
