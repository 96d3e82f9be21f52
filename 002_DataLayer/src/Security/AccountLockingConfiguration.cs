/*
 * Tenant account-locking settings. Empty builds a fresh instance each time, with Enabled false,
 * SoftLockAttempts 99, HardLockAttempts 100 and SoftLockPeriod 5, which AccountLockInfo reads as
 * minutes.
 */
namespace DataLayer.Security
{
	public class AccountLockingConfiguration
	{
		public static AccountLockingConfiguration Empty
		{
			get { return new AccountLockingConfiguration { HardLockAttempts = 100, SoftLockAttempts = 99, SoftLockPeriod = 5 }; }
		}

		public bool Enabled { get; set; }

		public string APIKeyId { get; set; }

		public string APIKeyDisplayName { get; set; }

		public int SoftLockAttempts { get; set; }

		public int HardLockAttempts { get; set; }

		public int SoftLockPeriod { get; set; }
	}
}
