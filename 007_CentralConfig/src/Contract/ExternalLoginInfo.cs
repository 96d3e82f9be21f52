/*
 * Serializable pairing of an external login id with its provider name.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class ExternalLoginInfo
	{
		public string LoginId { get; set; }

		public string ProviderName { get; set; }
	}
}
