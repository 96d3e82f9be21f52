// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.LabelsResource.
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
	/// <summary>
	/// This stub offers only List, unlike the library's LabelsResource, which also has Create,
	/// Delete, Get, Patch and Update requests.
	/// </summary>
	public class LabelsResource
	{
		private readonly IClientService _service;

		public LabelsResource(IClientService service)
		{
			_service = service;
		}

		public virtual ListRequest List(string userId)
		{
			return new ListRequest(_service, userId);
		}

		public class ListRequest : GmailBaseServiceRequest<ListLabelsResponse>
		{
			public ListRequest(IClientService service, string userId)
				: base(service)
			{
				UserId = userId;
				InitParameters();
			}

			[RequestParameter("userId", RequestParameterType.Path)]
			public virtual string UserId { get; private set; }

			public override string MethodName
			{
				get { return "list"; }
			}

			public override string HttpMethod
			{
				get { return "GET"; }
			}

			public override string RestPath
			{
				get { return "gmail/v1/users/{userId}/labels"; }
			}

			protected override void InitParameters()
			{
				base.InitParameters();
				AddPathParameter(RequestParameters, "userId");
			}
		}
	}
}
