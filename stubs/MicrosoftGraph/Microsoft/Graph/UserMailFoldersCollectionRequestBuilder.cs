// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.UserMailFoldersCollectionRequestBuilder.
namespace Microsoft.Graph
{
	public class UserMailFoldersCollectionRequestBuilder
	{
		private readonly string _requestUrl;
		private readonly GraphServiceClient _client;

		public UserMailFoldersCollectionRequestBuilder(string requestUrl, GraphServiceClient client)
		{
			_requestUrl = requestUrl;
			_client = client;
		}

		public UserMailFoldersCollectionRequest Request()
		{
			return new UserMailFoldersCollectionRequest(_requestUrl, _client);
		}
	}
}
