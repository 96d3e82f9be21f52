// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.UserRequest.
using System.Threading.Tasks;

namespace Microsoft.Graph
{
	public class UserRequest
	{
		private readonly string _requestUrl;
		private readonly GraphServiceClient _client;

		public UserRequest(string requestUrl, GraphServiceClient client)
		{
			_requestUrl = requestUrl;
			_client = client;
		}

		public Task<User> GetAsync()
		{
			return _client.GetAsync<User>(_requestUrl);
		}
	}
}
