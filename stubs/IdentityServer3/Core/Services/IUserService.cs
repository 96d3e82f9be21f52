// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IUserService.
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface IUserService
	{
		Task PreAuthenticateAsync(PreAuthenticationContext context);

		Task AuthenticateLocalAsync(LocalAuthenticationContext context);

		Task GetProfileDataAsync(ProfileDataRequestContext context);

		Task SignOutAsync(SignOutContext context);
	}
}
