/*
 * Key parameters where expiration is a long but renewal is a TimeSpan.
 */
using System;

namespace CentralConfig.Contract
{
	public class TenantSecondaryKeyParams
	{
		public string PrimaryEncryptionKey { get; set; }

		public long ExpirationTimeOut { get; set; }

		public TimeSpan RenewTimeOut { get; set; }
	}
}
