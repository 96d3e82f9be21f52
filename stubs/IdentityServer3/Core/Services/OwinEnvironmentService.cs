// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.OwinEnvironmentService.
using System.Collections.Generic;

namespace IdentityServer3.Core.Services
{
	public class OwinEnvironmentService
	{
		public OwinEnvironmentService(IDictionary<string, object> environment)
		{
			Environment = environment ?? new Dictionary<string, object>();
		}

		public IDictionary<string, object> Environment { get; private set; }
	}
}
