/*
 * Supplies the access token for a request's signed-in identity and caches it by subject. A bearer
 * identity carries its token in the access_token claim added by BearerSessionMiddleware. If that
 * token has expired and no refresh_token claim exists, AccessTokenRefreshException is raised. A
 * refreshed token is written only to the cache, never back into the identity.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Owin;
using Uno.Authentication.Middleware.Exceptions;

namespace Uno.Authentication.Middleware
{
    /// <summary>
    /// Gives the access token of the signed-in identity: from the token cache (keyed by the subject), the identity's own
    /// token while it is valid, else a new one from the identity server's token endpoint by the identity's refresh token.
    /// </summary>
    public class AccessTokenClient : IAccessTokenClient
    {
        private readonly HeatOwinOptions _options;

        public AccessTokenClient(HeatOwinOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public async Task<string> GetAccessToken(IOwinContext context)
        {
            ClaimsIdentity identity = Utils.GetAuthenticatedIdentity(context, true);
            string subject = Utils.GetClaimValue(identity, "sub", true);
            var cache = _options.AccessToken?.TokenCache;
            // Without a configured cache, every call goes straight to the identity's own token.
            if (cache != null && cache.TryGetValue(subject, out string cached) && !string.IsNullOrEmpty(cached))
            {
                return cached;
            }

            string accessToken = identity.FindFirst("access_token")?.Value;
            if (accessToken != null)
            {
                // A token the JWT handler cannot read has no known expiry, so it counts as valid
                // forever and is cached with that expiry.
                DateTime validTo = new JwtSecurityTokenHandler().CanReadToken(accessToken)
                    ? new JwtSecurityToken(accessToken).ValidTo
                    : DateTime.MaxValue;
                if (validTo > DateTime.UtcNow)
                {
                    cache?.SetValue(subject, accessToken, validTo);
                    return accessToken;
                }
            }

            string refreshToken = identity.FindFirst("refresh_token")?.Value;
            if (refreshToken == null)
            {
                throw new AccessTokenRefreshException("The access token of '" + subject + "' has expired and there is no refresh token.");
            }

            TokenResponse response;
            using (var client = new HttpClient())
            {
                // The endpoint is the authority URL plus /connect/token; the client id comes from
                // the tenant_id claim and the secret from the client options, per request.
                response = await client.RequestRefreshTokenAsync(new RefreshTokenRequest
                {
                    Address = _options.AuthorityUrlFactory?.Invoke(context.Request) + "/connect/token",
                    ClientId = identity.FindFirst("tenant_id")?.Value,
                    ClientSecret = _options.Client?.ClientSecret?.Invoke(context),
                    RefreshToken = refreshToken
                }).ConfigureAwait(false);
            }
            if (response.IsError)
            {
                throw new AccessTokenRefreshException("The access token could not be refreshed: " + response.Error, response.Exception);
            }

            // Cache expiry counts from now, e.g. ExpiresIn 3600 keeps the token for one hour.
            cache?.SetValue(subject, response.AccessToken, DateTime.UtcNow.AddSeconds(response.ExpiresIn));
            return response.AccessToken;
        }
    }
}
