// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.UserSendMailRequest.
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
	public class UserSendMailRequest
	{
		private readonly string _requestUrl;
		private readonly GraphServiceClient _client;

		public UserSendMailRequest(string requestUrl, GraphServiceClient client, Message message, bool? saveToSentItems)
		{
			_requestUrl = requestUrl;
			_client = client;
			Message = message;
			SaveToSentItems = saveToSentItems;
		}

		public Message Message { get; set; }

		public bool? SaveToSentItems { get; set; }

		public Task PostAsync()
		{
			return _client.SendAsync(HttpMethod.Post, _requestUrl, new { message = Message, saveToSentItems = SaveToSentItems });
		}
	}
}
