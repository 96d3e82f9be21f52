/*
 * Serializable IUnoLandscape implementation: hub web app URI, API base URI and a JWT verification
 * certificate string.
 */
using System;
using ServiceManager.DataLayer.Contract;

namespace CentralConfig.Contract
{
	[Serializable]
	public class UnoLandscape : IUnoLandscape
	{
		public string HubWebAppURI { get; set; }

		public string APIBaseURI { get; set; }

		public string JWTSignatureVerificationCertificate { get; set; }
	}
}
