// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.UserRequestBuilder.
namespace Microsoft.Graph
{
	public class UserRequestBuilder
	{
		private readonly string _requestUrl;
		private readonly GraphServiceClient _client;

		public UserRequestBuilder(string requestUrl, GraphServiceClient client)
		{
			_requestUrl = requestUrl;
			_client = client;
		}

		public UserMailFoldersCollectionRequestBuilder MailFolders
		{
			get { return new UserMailFoldersCollectionRequestBuilder(_requestUrl + "/mailFolders", _client); }
		}

		public UserRequest Request()
		{
			return new UserRequest(_requestUrl, _client);
		}

		public UserSendMailRequestBuilder SendMail(Message message, bool? saveToSentItems = null)
		{
			return new UserSendMailRequestBuilder(_requestUrl + "/sendMail", _client, message, saveToSentItems);
		}
	}
}
