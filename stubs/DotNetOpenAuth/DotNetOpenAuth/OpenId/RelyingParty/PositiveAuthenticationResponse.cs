// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.RelyingParty.PositiveAuthenticationResponse, a verified assertion of the provider with its signed attribute exchange answer.
using System;
using DotNetOpenAuth.OpenId.Extensions.AttributeExchange;
using DotNetOpenAuth.OpenId.Messaging;

namespace DotNetOpenAuth.OpenId.RelyingParty
{
	public sealed class PositiveAuthenticationResponse : IAuthenticationResponse
	{
		private readonly FetchResponse _fetchResponse;

		public PositiveAuthenticationResponse(Identifier claimedIdentifier, FetchResponse fetchResponse)
		{
			ClaimedIdentifier = claimedIdentifier;
			_fetchResponse = fetchResponse;
		}

		public AuthenticationStatus Status
		{
			get { return AuthenticationStatus.Authenticated; }
		}

		public Identifier ClaimedIdentifier { get; private set; }

		public Exception Exception
		{
			get { return null; }
		}

		public T GetExtension<T>() where T : IExtensionMessage
		{
			return _fetchResponse is T extension ? extension : default(T);
		}
	}
}
