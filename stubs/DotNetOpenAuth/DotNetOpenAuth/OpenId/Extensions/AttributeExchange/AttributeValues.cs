// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.Extensions.AttributeExchange.AttributeValues.
using System;
using System.Collections.Generic;

namespace DotNetOpenAuth.OpenId.Extensions.AttributeExchange
{
	[Serializable]
	public sealed class AttributeValues
	{
		public AttributeValues()
		{
			Values = new List<string>();
		}

		public AttributeValues(string typeUri, params string[] values)
		{
			TypeUri = typeUri;
			Values = new List<string>(values ?? new string[0]);
		}

		public string TypeUri { get; set; }

		public IList<string> Values { get; private set; }
	}
}
