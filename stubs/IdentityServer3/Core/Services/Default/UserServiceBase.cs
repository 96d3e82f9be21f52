// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.Default.UserServiceBase.
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services.Default
{
	/// <summary>
	/// Lacks IdentityServer3's external, post-authentication and IsActive methods.
	/// </summary>
	public abstract class UserServiceBase : IUserService
	{
		public virtual Task PreAuthenticateAsync(PreAuthenticationContext context)
		{
			return Task.FromResult(0);
		}

		public virtual Task AuthenticateLocalAsync(LocalAuthenticationContext context)
		{
			return Task.FromResult(0);
		}

		public virtual Task GetProfileDataAsync(ProfileDataRequestContext context)
		{
			return Task.FromResult(0);
		}

		public virtual Task SignOutAsync(SignOutContext context)
		{
			return Task.FromResult(0);
		}
	}
}
