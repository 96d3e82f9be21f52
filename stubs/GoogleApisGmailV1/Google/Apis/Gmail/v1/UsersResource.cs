// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.UsersResource.
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
	public class UsersResource
	{
		public UsersResource(IClientService service)
		{
			Messages = new MessagesResource(service);
			Labels = new LabelsResource(service);
		}

		public virtual MessagesResource Messages { get; private set; }

		public virtual LabelsResource Labels { get; private set; }
	}
}
