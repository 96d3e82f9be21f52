// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.RelyingParty.OpenIdRelyingParty.
using System;
using System.Web;
using DotNetOpenAuth.OpenId;

namespace DotNetOpenAuth.OpenId.RelyingParty
{
	/// <summary>
	/// Without the OpenID 2.0 protocol implementation no assertion can be verified: a request that carries an
	/// OpenID response is answered as failed, any other request has no response.
	/// </summary>
	public class OpenIdRelyingParty : IDisposable
	{
		public OpenIdRelyingParty()
			: this(null)
		{
		}

		public OpenIdRelyingParty(IOpenIdApplicationStore applicationStore)
		{
			ApplicationStore = applicationStore;
		}

		public IOpenIdApplicationStore ApplicationStore { get; private set; }

		public IAuthenticationResponse GetResponse()
		{
			var context = HttpContext.Current;
			if (context == null)
			{
				throw new InvalidOperationException("No HTTP request is available.");
			}

			return GetResponse(new HttpRequestWrapper(context.Request));
		}

		public IAuthenticationResponse GetResponse(HttpRequestBase request)
		{
			var mode = request.Params["openid.mode"];
			if (string.IsNullOrEmpty(mode))
			{
				return null;
			}

			return new FailedAuthenticationResponse(new NotSupportedException("OpenID 2.0 assertions cannot be verified in this build."));
		}

		public void Dispose()
		{
		}
	}
}
