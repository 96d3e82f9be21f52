// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.IAuthenticationProvider.
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
	public interface IAuthenticationProvider
	{
		Task AuthenticateRequestAsync(HttpRequestMessage request);
	}
}
