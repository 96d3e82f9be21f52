// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IScopeStore.
using System.Collections.Generic;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface IScopeStore
	{
		Task<IEnumerable<Scope>> FindScopesAsync(IEnumerable<string> scopeNames);

		Task<IEnumerable<Scope>> GetScopesAsync(bool publicOnly = true);
	}
}
