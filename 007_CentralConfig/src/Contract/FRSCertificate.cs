/*
 * Serializable raw certificate bytes together with their password string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class FRSCertificate
	{
		public byte[] Certificate { get; set; }

		public string CertificatePassword { get; set; }
	}
}
