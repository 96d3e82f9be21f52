// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.ConnectingIdType.
namespace Microsoft.Exchange.WebServices.Data
{
	public enum ConnectingIdType
	{
		PrincipalName,
		SID,
		SmtpAddress
	}
}
