/*
 * An IdentityServer3 token service that receives its options, claims provider, handle store,
 * signing, event and OWIN services through Initialize.
 */
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Services;

namespace SaaS.WebUI.IdentityServer
{
    public interface IOIDCDefaultTokenService : ITokenService
    {
        void Initialize(IdentityServerOptions options, IClaimsProvider claimsProvider, ITokenHandleStore tokenHandles, ITokenSigningService signingService, IEventService events, OwinEnvironmentService owinEnvironmentService);
    }
}
