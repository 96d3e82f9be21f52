/*
 * Exposes IdentityServer3's DefaultTokenService through the project's token-service interface,
 * forwarding each token creation call to an inner instance built in Initialize. Initialize must
 * run before any Create method, since until then the inner field is null and a call throws
 * NullReferenceException. The Create methods are virtual, so a subclass can replace one step while
 * the others still delegate.
 */
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using IdentityServer3.Core.Services.Default;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    public class OIDCDefaultTokenService : IOIDCDefaultTokenService, ITokenService
    {
        private DefaultTokenService _defaultTokenService;

        public OIDCDefaultTokenService()
        {
        }

        /// <summary>
        /// Calling this again replaces the inner service with one built from the new arguments.
        /// </summary>
        public void Initialize(IdentityServerOptions options, IClaimsProvider claimsProvider, ITokenHandleStore tokenHandles, ITokenSigningService signingService, IEventService events, OwinEnvironmentService owinEnvironmentService)
        {
            _defaultTokenService = new DefaultTokenService(options, claimsProvider, tokenHandles, signingService, events, owinEnvironmentService);
        }

        public virtual async Task<Token> CreateIdentityTokenAsync(TokenCreationRequest request)
        {
            return await _defaultTokenService.CreateIdentityTokenAsync(request);
        }

        public virtual async Task<Token> CreateAccessTokenAsync(TokenCreationRequest request)
        {
            return await _defaultTokenService.CreateAccessTokenAsync(request);
        }

        public virtual async Task<string> CreateSecurityTokenAsync(Token token)
        {
            return await _defaultTokenService.CreateSecurityTokenAsync(token);
        }
    }
}
