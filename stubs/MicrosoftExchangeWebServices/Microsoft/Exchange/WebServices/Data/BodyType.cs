// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.BodyType.
namespace Microsoft.Exchange.WebServices.Data
{
	public enum BodyType
	{
		HTML,
		Text
	}
}
