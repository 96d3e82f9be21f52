/*
 * Serializable pair of key strings, cKey and tkey, fetched per tenant.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class EncryptionKey
	{
		public string cKey { get; set; }

		public string tkey { get; set; }
	}
}
