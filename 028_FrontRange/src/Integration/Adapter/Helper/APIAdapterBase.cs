/*
 * Wraps RestSharp for calls to a JSON HTTP API. CreateRequest builds the request,
 * GetAPIResponseAsync sends it, and GetResponse deserializes the reply body. They are used in that
 * order, each taking the previous step's result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;

namespace FrontRange.Integration.Adapter.Helper
{
    public class APIAdapterBase : IAPIAdapterBase
    {
        public RestRequest CreateRequest(string url, Method method, Dictionary<string, string> headerParams, Dictionary<string, string> urlParams, string body)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentNullException(nameof(url));

            var request = new RestRequest(url, method);
            if (headerParams != null)
            {
                foreach (var header in headerParams)
                {
                    // Content-Type headers are skipped; a JSON body gets its content type from
                    // AddStringBody with DataFormat.Json.
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        continue;
                    request.AddHeader(header.Key, header.Value);
                }
            }

            if (urlParams != null)
            {
                foreach (var parameter in urlParams)
                {
                    // Parameters with a null value are left off the request.
                    if (parameter.Value != null)
                        request.AddParameter(parameter.Key, parameter.Value);
                }
            }

            if (!string.IsNullOrEmpty(body))
                request.AddStringBody(body, DataFormat.Json);

            return request;
        }

        public async Task<RestResponse> GetAPIResponseAsync(RestRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // A new RestClient is created for each call and disposed once the response has
            // arrived.
            using (var client = new RestClient())
            {
                return await client.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }

        public T GetResponse<T>(RestResponse response)
        {
            // A null response or blank body gives default(T), which is null for reference types
            // and 0 for int. Invalid JSON makes DeserializeObject throw.
            if (response == null || string.IsNullOrWhiteSpace(response.Content))
                return default(T);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
