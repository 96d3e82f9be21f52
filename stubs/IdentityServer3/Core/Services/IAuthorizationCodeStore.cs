// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IAuthorizationCodeStore.
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface IAuthorizationCodeStore : ITransientDataRepository<AuthorizationCode>
	{
	}
}
