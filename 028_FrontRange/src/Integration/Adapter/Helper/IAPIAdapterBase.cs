/*
 * Contract for APIAdapterBase: build a RestSharp request, send it with cancellation, and
 * deserialize the response body into a chosen type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RestSharp;

namespace FrontRange.Integration.Adapter.Helper
{
    public interface IAPIAdapterBase
    {
        RestRequest CreateRequest(string url, Method method, Dictionary<string, string> headerParams, Dictionary<string, string> urlParams, string body);

        Task<RestResponse> GetAPIResponseAsync(RestRequest request, CancellationToken cancellationToken);

        T GetResponse<T>(RestResponse response);
    }
}
