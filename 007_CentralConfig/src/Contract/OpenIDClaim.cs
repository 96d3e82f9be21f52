/*
 * Serializable claim as a type string and a value string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class OpenIDClaim
	{
		public string Type { get; set; }

		public string Value { get; set; }
	}
}
