// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.ICorsPolicyService.
using System.Threading.Tasks;

namespace IdentityServer3.Core.Services
{
	public interface ICorsPolicyService
	{
		Task<bool> IsOriginAllowedAsync(string origin);
	}
}
