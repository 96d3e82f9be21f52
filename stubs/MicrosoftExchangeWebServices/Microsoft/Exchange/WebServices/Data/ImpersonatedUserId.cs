// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.ImpersonatedUserId.
namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class ImpersonatedUserId
	{
		public ImpersonatedUserId()
		{
		}

		public ImpersonatedUserId(ConnectingIdType idType, string id)
		{
			IdType = idType;
			Id = id;
		}

		public ConnectingIdType IdType { get; set; }

		public string Id { get; set; }
	}
}
