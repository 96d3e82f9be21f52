// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.ITokenHandleStore.
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface ITokenHandleStore : ITransientDataRepository<Token>
	{
	}
}
