// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.RelyingParty.FailedAuthenticationResponse.
using System;
using DotNetOpenAuth.OpenId.Messaging;

namespace DotNetOpenAuth.OpenId.RelyingParty
{
	public sealed class FailedAuthenticationResponse : IAuthenticationResponse
	{
		public FailedAuthenticationResponse(Exception exception)
		{
			Exception = exception;
		}

		public AuthenticationStatus Status
		{
			get { return AuthenticationStatus.Failed; }
		}

		public Identifier ClaimedIdentifier
		{
			get { return null; }
		}

		public Exception Exception { get; private set; }

		public T GetExtension<T>() where T : IExtensionMessage
		{
			return default(T);
		}
	}
}
