// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.RelyingParty.IAuthenticationResponse.
using System;
using DotNetOpenAuth.OpenId.Messaging;

namespace DotNetOpenAuth.OpenId.RelyingParty
{
	public interface IAuthenticationResponse
	{
		AuthenticationStatus Status { get; }

		Identifier ClaimedIdentifier { get; }

		Exception Exception { get; }

		T GetExtension<T>() where T : IExtensionMessage;
	}
}
