// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.ExchangeCredentials.
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
	public abstract class ExchangeCredentials
	{
		public static implicit operator ExchangeCredentials(NetworkCredential credentials)
		{
			return new WebCredentials(credentials);
		}
	}
}
