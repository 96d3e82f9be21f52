// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.ExchangeVersion.
namespace Microsoft.Exchange.WebServices.Data
{
	public enum ExchangeVersion
	{
		Exchange2007_SP1,
		Exchange2010,
		Exchange2010_SP1,
		Exchange2010_SP2,
		Exchange2013,
		Exchange2013_SP1
	}
}
