// Stands in for the IIS management API (Microsoft.Web.Administration) (no NuGet package here): Microsoft.Web.Administration.ProcessModelIdentityType.
namespace Microsoft.Web.Administration
{
	public enum ProcessModelIdentityType
	{
		LocalSystem = 0,
		LocalService = 1,
		NetworkService = 2,
		SpecificUser = 3,
		ApplicationPoolIdentity = 4
	}
}
