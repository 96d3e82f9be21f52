// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.UserSendMailRequestBuilder.
namespace Microsoft.Graph
{
	public class UserSendMailRequestBuilder
	{
		private readonly string _requestUrl;
		private readonly GraphServiceClient _client;
		private readonly Message _message;
		private readonly bool? _saveToSentItems;

		public UserSendMailRequestBuilder(string requestUrl, GraphServiceClient client, Message message, bool? saveToSentItems)
		{
			_requestUrl = requestUrl;
			_client = client;
			_message = message;
			_saveToSentItems = saveToSentItems;
		}

		public UserSendMailRequest Request()
		{
			return new UserSendMailRequest(_requestUrl, _client, _message, _saveToSentItems);
		}
	}
}
