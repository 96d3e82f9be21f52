// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.ITokenService.
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface ITokenService
	{
		Task<Token> CreateIdentityTokenAsync(TokenCreationRequest request);

		Task<Token> CreateAccessTokenAsync(TokenCreationRequest request);

		Task<string> CreateSecurityTokenAsync(Token token);
	}
}
