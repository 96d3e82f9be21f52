// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Configuration.IdentityServerServiceFactory.
using IdentityServer3.Core.Services;

namespace IdentityServer3.Core.Configuration
{
	public class IdentityServerServiceFactory
	{
		public Registration<IUserService> UserService { get; set; }

		public Registration<IScopeStore> ScopeStore { get; set; }

		public Registration<IClientStore> ClientStore { get; set; }

		public Registration<IAuthorizationCodeStore> AuthorizationCodeStore { get; set; }

		public Registration<ITokenHandleStore> TokenHandleStore { get; set; }

		public Registration<IRefreshTokenStore> RefreshTokenStore { get; set; }

		public Registration<IConsentStore> ConsentStore { get; set; }

		public Registration<IViewService> ViewService { get; set; }

		public Registration<ITokenService> TokenService { get; set; }

		public Registration<ISigningKeyService> SigningKeyService { get; set; }

		public Registration<ICorsPolicyService> CorsPolicyService { get; set; }
	}
}
