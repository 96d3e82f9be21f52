/*
 * Serializable result value paired with the signing certificate's thumbprint.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class SignedString
	{
		public string CertificateThumbprint { get; set; }

		public string Value { get; set; }
	}
}
