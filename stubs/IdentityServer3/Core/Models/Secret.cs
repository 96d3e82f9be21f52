// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.Secret.
using System;

namespace IdentityServer3.Core.Models
{
	public class Secret
	{
		public Secret()
		{
			Type = "SharedSecret";
		}

		public Secret(string value, string description = null, DateTimeOffset? expiration = null)
			: this()
		{
			Value = value;
			Description = description;
			Expiration = expiration;
		}

		public string Description { get; set; }

		public string Value { get; set; }

		public DateTimeOffset? Expiration { get; set; }

		public string Type { get; set; }
	}
}
