// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.ITokenSigningService.
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface ITokenSigningService
	{
		Task<string> SignTokenAsync(Token token);
	}
}
