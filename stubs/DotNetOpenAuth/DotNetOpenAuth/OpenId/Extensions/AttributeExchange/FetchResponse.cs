// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.Extensions.AttributeExchange.FetchResponse.
using DotNetOpenAuth.OpenId.Messaging;

namespace DotNetOpenAuth.OpenId.Extensions.AttributeExchange
{
	public sealed class FetchResponse : IExtensionMessage
	{
		public FetchResponse()
		{
			Attributes = new AttributeValuesCollection();
		}

		public AttributeValuesCollection Attributes { get; private set; }
	}
}
