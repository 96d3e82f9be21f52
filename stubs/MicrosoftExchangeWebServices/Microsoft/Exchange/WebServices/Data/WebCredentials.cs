// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.WebCredentials.
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class WebCredentials : ExchangeCredentials
	{
		public WebCredentials(ICredentials credentials)
		{
			Credentials = credentials;
		}

		public WebCredentials(string username, string password, string domain)
			: this(new NetworkCredential(username, password, domain))
		{
		}

		public ICredentials Credentials { get; private set; }
	}
}
