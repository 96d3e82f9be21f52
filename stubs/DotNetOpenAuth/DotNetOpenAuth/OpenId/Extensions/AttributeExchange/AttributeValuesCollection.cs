// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.Extensions.AttributeExchange.AttributeValuesCollection.
using System;
using System.Collections.ObjectModel;

namespace DotNetOpenAuth.OpenId.Extensions.AttributeExchange
{
	public sealed class AttributeValuesCollection : KeyedCollection<string, AttributeValues>
	{
		public AttributeValuesCollection()
			: base(StringComparer.Ordinal)
		{
		}

		protected override string GetKeyForItem(AttributeValues item)
		{
			return item.TypeUri;
		}
	}
}
