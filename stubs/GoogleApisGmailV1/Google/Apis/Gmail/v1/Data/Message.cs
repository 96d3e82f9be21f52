// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.Data.Message.
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data
{
	public class Message : IDirectResponseSchema
	{
		[JsonProperty("id")]
		public virtual string Id { get; set; }

		[JsonProperty("threadId")]
		public virtual string ThreadId { get; set; }

		[JsonProperty("labelIds")]
		public virtual IList<string> LabelIds { get; set; }

		[JsonProperty("snippet")]
		public virtual string Snippet { get; set; }

		[JsonProperty("raw")]
		public virtual string Raw { get; set; }

		public virtual string ETag { get; set; }
	}
}
