// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.RelyingParty.NegativeAuthenticationResponse, the provider's answer that the user cancelled the sign-in.
using System;
using DotNetOpenAuth.OpenId.Messaging;

namespace DotNetOpenAuth.OpenId.RelyingParty
{
	public sealed class NegativeAuthenticationResponse : IAuthenticationResponse
	{
		public AuthenticationStatus Status
		{
			get { return AuthenticationStatus.Canceled; }
		}

		public Identifier ClaimedIdentifier
		{
			get { return null; }
		}

		public Exception Exception
		{
			get { return null; }
		}

		public T GetExtension<T>() where T : IExtensionMessage
		{
			return default(T);
		}
	}
}
