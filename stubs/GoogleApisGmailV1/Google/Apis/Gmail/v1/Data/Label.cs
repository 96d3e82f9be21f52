// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.Data.Label.
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data
{
	public class Label : IDirectResponseSchema
	{
		[JsonProperty("id")]
		public virtual string Id { get; set; }

		[JsonProperty("name")]
		public virtual string Name { get; set; }

		[JsonProperty("type")]
		public virtual string Type { get; set; }

		public virtual string ETag { get; set; }
	}
}
