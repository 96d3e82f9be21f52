/*
 * Wraps IdentityServer's default token service so issued tokens carry a session id claim from the
 * application's own session system. Token creation is delegated to a default service taken from
 * Ninject and initialized with the constructor's arguments. Access tokens without a user subject
 * get a session opened for the client's tenant. Every security token gets its session id before
 * signing, taken from the HTTP context, from a valid existing session or from a new
 * authentication. The id is written back to the HTTP context, so later steps in the same request
 * reuse it.
 */
using System.Linq;
using System.Security.Authentication;
using System.Security.Claims;
using System.Threading.Tasks;
using DataLayer;
using DataLayer.Security;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Logging;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using Ninject;
using static SaaS.WebUI.IdentityServer.OIDCHelper;
using Token = IdentityServer3.Core.Models.Token;

namespace SaaS.WebUI.IdentityServer
{
    public class OIDCTokenService : ITokenService
    {
        private static readonly ILog Logger = LogProvider.GetCurrentClassLogger();
        private IOIDCDefaultTokenService DefaultTokenService;
        private IOIDCConfigService ConfigService;
        private IOIDCAuthorize Authorize;

        public OIDCTokenService(IdentityServerOptions options, IClaimsProvider claimsProvider, ITokenHandleStore tokenHandles, ITokenSigningService signingService, IEventService events)
        {
            DefaultTokenService = NinjectUtils.Kernel.Get<IOIDCDefaultTokenService>();
            // This overload passes a null OWIN environment service, while the other overload
            // forwards the one it receives.
            DefaultTokenService.Initialize(options, claimsProvider, tokenHandles, signingService, events, owinEnvironmentService: null);
            ConfigService = NinjectUtils.Kernel.Get<IOIDCConfigService>();
            Authorize = NinjectUtils.Kernel.Get<IOIDCAuthorize>();
        }

        public OIDCTokenService(IdentityServerOptions options, IClaimsProvider claimsProvider, ITokenHandleStore tokenHandles, ITokenSigningService signingService, IEventService events, IdentityServer3.Core.Services.OwinEnvironmentService owinEnvironmentService)
        {
            DefaultTokenService = NinjectUtils.Kernel.Get<IOIDCDefaultTokenService>();
            DefaultTokenService.Initialize(options, claimsProvider, tokenHandles, signingService, events, owinEnvironmentService);
            ConfigService = NinjectUtils.Kernel.Get<IOIDCConfigService>();
            Authorize = NinjectUtils.Kernel.Get<IOIDCAuthorize>();
        }

        public virtual async Task<Token> CreateIdentityTokenAsync(TokenCreationRequest request)
        {
            return await DefaultTokenService.CreateIdentityTokenAsync(request);
        }

        public virtual async Task<Token> CreateAccessTokenAsync(TokenCreationRequest request)
        {
            Token accessToken = await DefaultTokenService.CreateAccessTokenAsync(request);

            // A null subject means the request has no user, so a session is opened for the client
            // itself.
            if(request.Subject == null)
                CreateISMSidForClient(request, accessToken);

            return accessToken;
        }

        public virtual async Task<string> CreateSecurityTokenAsync(Token token)
        {
            // The claim must be in place before the default service serializes and signs the
            // token.
            AddISMSidClaim(token);
            return await DefaultTokenService.CreateSecurityTokenAsync(token);
        }

        /// <summary>
        /// Looks up the tenant mapped to the client id, then authenticates the client id as a user
        /// of that tenant. Any failure is logged and rethrown as an AuthenticationException.
        /// </summary>
        private void CreateISMSidForClient(TokenCreationRequest request, Token token)
        {
            try
            {
                var isoId = ConfigService.GetISMTenantForOpenIDClient(request.Client.ClientId);
                var sessionInfo = Authorize.AuthenticateUserById(isoId, request.Client.ClientId);
                var claim = new Claim(SIDClaimType, sessionInfo.SessionId);
                // Added without removing earlier claims of the same type, unlike
                // AddOrReplaceClaim.
                token.Claims.Add(claim);
                AddSessionIdToHttpContext(sessionInfo.SessionId);
            }
            catch (System.Exception ex)
            {
                Logger.Error("Failed to add SID Claim for ClientId \"" + request.Client.ClientId + "\". Error: " + ex.Message);
                throw new AuthenticationException("Invalid Configuration", ex);
            }
        }

        private void AddOrReplaceClaim(Token token, string type, string sid)
        {
            // Only the first claim of the given type is removed before the new one is appended.
            // With no match, this just adds the claim.
            var existingSid = token.Claims.FirstOrDefault(c => c.Type == type);
            if (existingSid != null)
                token.Claims.Remove(existingSid);

            var claim = new Claim(type, sid);
            token.Claims.Add(claim);
        }

        private void AddISMSidClaim(Token token)
        {
            try
            {
                var existingSid = GetSessionIdFromHttpContext();

                //If we find the SID after this command it will be sent back to client to be stored
                if (existingSid != null)
                {
                    AddOrReplaceClaim(token, SIDClaimType, existingSid);
                }
                else
                {
                    //Subject should already contain user ISOId and UserId
                    existingSid = GetSessionIdFromSubject(token.SubjectId);
                    // The session id, user id and tenant are all parsed from the subject id.
                    var userId = GetUserIdFromSubject(token.SubjectId);
                    var tenant = GetTenantIdFromSubject(token.SubjectId);

                    SessionInfo session = null;

                    //Try to validate session
                    try
                    {
                        // A ValidateSessionException counts as an invalid session. Other
                        // exceptions go to the outer catch.
                        session = Authorize.ValidateSession(tenant, existingSid, userId);
                    }
                    catch (ValidateSessionException)
                    {
                        //Ignore and try to authenticate
                    }

                    // Authenticates again by user id when validation returned null or threw. A
                    // null result here fails on the next line and surfaces as an
                    // AuthenticationException.
                    if (session == null)
                    {
                        //Try to authenticate
                        session = Authorize.AuthenticateUserById(tenant, userId);
                    }

                    // Storing the id in the HTTP context means a later token in the same request
                    // takes the first branch above and reuses this session instead of
                    // authenticating again.
                    AddSessionIdToHttpContext(session.SessionId);
                    AddOrReplaceClaim(token, SIDClaimType, session.SessionId);
                }
            }
            catch (System.Exception ex)
            {
                // Every failure is rethrown with the same generic message. The cause stays in the
                // log and in the inner exception.
                Logger.Error("Failed to add SID Claim to Token. Error: " + ex.Message);
                throw new AuthenticationException("Invalid Configuration", ex);
            }
        }
    }
}
