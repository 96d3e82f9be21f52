// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.GmailBaseServiceRequest<TResponse>.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
	public abstract class GmailBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
	{
		protected GmailBaseServiceRequest(IClientService service)
			: base(service)
		{
		}

		protected static void AddPathParameter(IDictionary<string, IParameter> parameters, string name)
		{
			parameters.Add(name, new Parameter { Name = name, IsRequired = true, ParameterType = "path" });
		}
	}
}
