// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.Attachment.
namespace Microsoft.Exchange.WebServices.Data
{
	public abstract class Attachment
	{
		public string Name { get; set; }

		public string ContentId { get; set; }

		public string ContentType { get; set; }
	}
}
