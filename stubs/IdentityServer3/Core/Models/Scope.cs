// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.Scope.
using System.Collections.Generic;

namespace IdentityServer3.Core.Models
{
	public class Scope
	{
		public Scope()
		{
			Enabled = true;
			ShowInDiscoveryDocument = true;
			Type = ScopeType.Resource;
			Claims = new List<ScopeClaim>();
		}

		public bool Enabled { get; set; }

		public string Name { get; set; }

		public string DisplayName { get; set; }

		public string Description { get; set; }

		public bool Required { get; set; }

		public bool Emphasize { get; set; }

		public ScopeType Type { get; set; }

		public List<ScopeClaim> Claims { get; set; }

		public bool IncludeAllClaimsForUser { get; set; }

		public bool ShowInDiscoveryDocument { get; set; }
	}
}
