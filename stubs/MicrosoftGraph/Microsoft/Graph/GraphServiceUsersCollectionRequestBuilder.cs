// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.GraphServiceUsersCollectionRequestBuilder.
using System;

namespace Microsoft.Graph
{
	public class GraphServiceUsersCollectionRequestBuilder
	{
		private readonly string _requestUrl;
		private readonly GraphServiceClient _client;

		public GraphServiceUsersCollectionRequestBuilder(string requestUrl, GraphServiceClient client)
		{
			_requestUrl = requestUrl;
			_client = client;
		}

		public UserRequestBuilder this[string id]
		{
			get { return new UserRequestBuilder(_requestUrl + "/" + Uri.EscapeDataString(id), _client); }
		}
	}
}
