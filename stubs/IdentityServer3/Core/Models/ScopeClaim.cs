// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.ScopeClaim.
namespace IdentityServer3.Core.Models
{
	public class ScopeClaim
	{
		public ScopeClaim()
		{
		}

		public ScopeClaim(string name, bool alwaysInclude = false)
		{
			Name = name;
			AlwaysIncludeInIdToken = alwaysInclude;
		}

		public string Name { get; set; }

		public string Description { get; set; }

		public bool AlwaysIncludeInIdToken { get; set; }
	}
}
