// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.MessagesResource.
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
	/// <summary>
	/// This stub offers only Send, unlike the library's MessagesResource, which also has Get, List,
	/// Insert, Import, Modify, Trash and Delete requests.
	/// </summary>
	public class MessagesResource
	{
		private readonly IClientService _service;

		public MessagesResource(IClientService service)
		{
			_service = service;
		}

		public virtual SendRequest Send(Message body, string userId)
		{
			return new SendRequest(_service, body, userId);
		}

		public class SendRequest : GmailBaseServiceRequest<Message>
		{
			private readonly Message _body;

			public SendRequest(IClientService service, Message body, string userId)
				: base(service)
			{
				_body = body;
				UserId = userId;
				InitParameters();
			}

			[RequestParameter("userId", RequestParameterType.Path)]
			public virtual string UserId { get; private set; }

			public override string MethodName
			{
				get { return "send"; }
			}

			public override string HttpMethod
			{
				get { return "POST"; }
			}

			public override string RestPath
			{
				get { return "gmail/v1/users/{userId}/messages/send"; }
			}

			protected override object GetBody()
			{
				return _body;
			}

			protected override void InitParameters()
			{
				base.InitParameters();
				AddPathParameter(RequestParameters, "userId");
			}
		}
	}
}
