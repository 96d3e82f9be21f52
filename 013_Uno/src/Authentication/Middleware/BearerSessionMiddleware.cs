/*
 * Validates the JWT of a bearer request and, if it checks out, sets the request's user to a Bearer
 * identity built from the token's claims. Every path, failure included, then calls the next
 * middleware.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;

namespace Uno.Authentication.Middleware
{
    /// <summary>
    /// Signs a request in by the identity server's JWT in its Authorization header, checked with the tenant's signature
    /// verification certificate; a request whose token does not verify goes on without an identity (the program's own
    /// checks then answer it).
    /// </summary>
    public class BearerSessionMiddleware : OwinMiddleware
    {
        private readonly HeatOwinOptions _options;

        public BearerSessionMiddleware(OwinMiddleware next, HeatOwinOptions options) : base(next)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override Task Invoke(IOwinContext context)
        {
            // Assumes the header starts with "Bearer ", since HeatOwinAuthBuilder routes only such
            // requests here.
            string token = context.Request.Headers["Authorization"].Substring("Bearer ".Length).Trim();
            X509Certificate2 certificate = _options.BearerAuth?.SignatureVerificationCertificateFactory?.Invoke(context.Request);
            if (certificate == null)
            {
                return Next.Invoke(context);
            }

            string issuer = _options.AuthorityUrlFactory?.Invoke(context.Request);
            // The issuer is checked only when an authority URL is known, and the audience is never
            // checked; lifetime and signature follow the handler's defaults against the
            // certificate's key.
            var parameters = new TokenValidationParameters
            {
                IssuerSigningKey = new X509SecurityKey(certificate),
                ValidIssuer = issuer,
                ValidateIssuer = issuer != null,
                ValidateAudience = false,
                NameClaimType = "sub",
                RoleClaimType = "role"
            };

            ClaimsPrincipal principal;
            try
            {
                // MapInboundClaims false keeps names such as sub and role as they are in the
                // token, matching NameClaimType and RoleClaimType.
                principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, parameters, out SecurityToken _);
            }
            catch (Exception ex) when (ex is SecurityTokenException || ex is ArgumentException)
            {
                // Malformed or rejected tokens leave the request unauthenticated; any other
                // exception propagates.
                return Next.Invoke(context);
            }

            var identity = new ClaimsIdentity(principal.Claims, "Bearer", "sub", "role");
            // Keeping the raw token as a claim lets AccessTokenClient return it without a refresh.
            identity.AddClaim(new Claim("access_token", token));
            _options.Cookies?.OnIdentityCreated?.Invoke(context, identity);
            context.Request.User = new ClaimsPrincipal(identity);

            return Next.Invoke(context);
        }
    }
}
