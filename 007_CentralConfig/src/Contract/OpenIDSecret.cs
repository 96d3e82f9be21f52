/*
 * Serializable client secret; Expiration is nullable, so a secret may carry no expiry.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class OpenIDSecret
	{
		public string Description { get; set; }

		public string Value { get; set; }

		public DateTimeOffset? Expiration { get; set; }

		public string Type { get; set; }
	}
}
