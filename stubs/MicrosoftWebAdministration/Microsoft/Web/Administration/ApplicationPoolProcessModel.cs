// Stands in for the IIS management API (Microsoft.Web.Administration) (no NuGet package here): Microsoft.Web.Administration.ApplicationPoolProcessModel.
namespace Microsoft.Web.Administration
{
	public sealed class ApplicationPoolProcessModel
	{
		public ApplicationPoolProcessModel()
		{
			IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
		}

		public ProcessModelIdentityType IdentityType { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }
	}
}
