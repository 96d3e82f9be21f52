// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.Default.DefaultCorsPolicyService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IdentityServer3.Core.Services.Default
{
	public class DefaultCorsPolicyService : ICorsPolicyService
	{
		public DefaultCorsPolicyService()
		{
			AllowedOrigins = new List<string>();
		}

		public ICollection<string> AllowedOrigins { get; set; }

		public bool AllowAll { get; set; }

		public virtual Task<bool> IsOriginAllowedAsync(string origin)
		{
			if (AllowAll)
			{
				return Task.FromResult(true);
			}

			return Task.FromResult(origin != null && AllowedOrigins != null && AllowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase));
		}
	}
}
