// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.OAuthCredentials.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class OAuthCredentials : ExchangeCredentials
	{
		public OAuthCredentials(string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				throw new ArgumentNullException("token");
			}

			Token = token;
		}

		public string Token { get; private set; }
	}
}
