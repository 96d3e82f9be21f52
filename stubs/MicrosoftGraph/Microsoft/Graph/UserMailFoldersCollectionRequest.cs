// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.UserMailFoldersCollectionRequest.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
	public class UserMailFoldersCollectionRequest
	{
		private readonly string _requestUrl;
		private readonly GraphServiceClient _client;

		public UserMailFoldersCollectionRequest(string requestUrl, GraphServiceClient client)
		{
			_requestUrl = requestUrl;
			_client = client;
		}

		/// <summary>
		/// GetAsync takes no CancellationToken and offers no query options such as Top or Filter,
		/// unlike the Graph client's mail-folder request.
		/// </summary>
		public async Task<UserMailFoldersCollectionPage> GetAsync()
		{
			var content = await _client.SendAsync(HttpMethod.Get, _requestUrl, null).ConfigureAwait(false);
			var response = JObject.Parse(content);
			var page = new UserMailFoldersCollectionPage();
			var value = response["value"] as JArray;
			if (value != null)
			{
				var serializer = JsonSerializer.Create(GraphServiceClient.SerializerSettings);
				page.CurrentPage = value.ToObject<List<MailFolder>>(serializer);
			}
			var nextLink = (string)response["@odata.nextLink"];
			if (!string.IsNullOrEmpty(nextLink))
			{
				page.NextPageRequest = new UserMailFoldersCollectionRequest(nextLink, _client);
			}
			return page;
		}
	}
}
