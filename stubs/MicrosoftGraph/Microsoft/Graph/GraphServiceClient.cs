// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.GraphServiceClient.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
	public class GraphServiceClient
	{
		private static readonly HttpClient SharedHttpClient = new HttpClient();

		internal static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
		{
			ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
			NullValueHandling = NullValueHandling.Ignore,
			Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) }
		};

		public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
		{
			if (string.IsNullOrEmpty(baseUrl))
			{
				throw new ArgumentNullException(nameof(baseUrl));
			}
			BaseUrl = baseUrl.TrimEnd('/');
			AuthenticationProvider = authenticationProvider;
			Users = new GraphServiceUsersCollectionRequestBuilder(BaseUrl + "/users", this);
		}

		public string BaseUrl { get; private set; }

		public IAuthenticationProvider AuthenticationProvider { get; private set; }

		public GraphServiceUsersCollectionRequestBuilder Users { get; private set; }

		internal async Task<string> SendAsync(HttpMethod method, string requestUrl, object body)
		{
			using (var request = new HttpRequestMessage(method, requestUrl))
			{
				if (body != null)
				{
					request.Content = new StringContent(JsonConvert.SerializeObject(body, SerializerSettings), Encoding.UTF8, "application/json");
				}
				if (AuthenticationProvider != null)
				{
					await AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
				}
				using (var response = await SharedHttpClient.SendAsync(request).ConfigureAwait(false))
				{
					var content = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					if (!response.IsSuccessStatusCode)
					{
						// A failed status throws HttpRequestException here, with the Graph error
						// code and message in its text, whereas the Graph client throws
						// ServiceException.
						throw new HttpRequestException(string.Format("Microsoft Graph request {0} {1} failed with {2} ({3}): {4}",
							method, requestUrl, (int)response.StatusCode, response.ReasonPhrase, GetErrorText(content)));
					}
					return content;
				}
			}
		}

		internal async Task<T> GetAsync<T>(string requestUrl)
		{
			var content = await SendAsync(HttpMethod.Get, requestUrl, null).ConfigureAwait(false);
			return JsonConvert.DeserializeObject<T>(content, SerializerSettings);
		}

		private static string GetErrorText(string content)
		{
			if (string.IsNullOrEmpty(content))
			{
				return string.Empty;
			}
			try
			{
				var error = JObject.Parse(content)["error"] as JObject;
				if (error != null)
				{
					return (string)error["code"] + ": " + (string)error["message"];
				}
			}
			catch (JsonException)
			{
			}
			return content;
		}
	}
}
