// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.Data.ListLabelsResponse.
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data
{
	public class ListLabelsResponse : IDirectResponseSchema
	{
		[JsonProperty("labels")]
		public virtual IList<Label> Labels { get; set; }

		public virtual string ETag { get; set; }
	}
}
