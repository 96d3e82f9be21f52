// Stands in for the IIS management API (Microsoft.Web.Administration) (no NuGet package here): Microsoft.Web.Administration.ApplicationPool.
namespace Microsoft.Web.Administration
{
	public sealed class ApplicationPool
	{
		public ApplicationPool(string name)
		{
			Name = name;
			ProcessModel = new ApplicationPoolProcessModel();
		}

		public string Name { get; private set; }

		public ApplicationPoolProcessModel ProcessModel { get; private set; }
	}
}
