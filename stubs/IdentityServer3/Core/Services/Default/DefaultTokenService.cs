// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.Default.DefaultTokenService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services.Default
{
	public class DefaultTokenService : ITokenService
	{
		private readonly IdentityServerOptions _options;
		private readonly IClaimsProvider _claimsProvider;
		private readonly ITokenHandleStore _tokenHandles;
		private readonly ITokenSigningService _signingService;
		private readonly IEventService _events;
		private readonly OwinEnvironmentService _owinEnvironmentService;

		public DefaultTokenService(IdentityServerOptions options, IClaimsProvider claimsProvider, ITokenHandleStore tokenHandles, ITokenSigningService signingService, IEventService events, OwinEnvironmentService owinEnvironmentService)
		{
			_options = options;
			_claimsProvider = claimsProvider;
			_tokenHandles = tokenHandles;
			_signingService = signingService;
			_events = events;
			_owinEnvironmentService = owinEnvironmentService;
		}

		public virtual async Task<Token> CreateIdentityTokenAsync(TokenCreationRequest request)
		{
			// Unlike IdentityServer3's, this identity token gets no nonce, at_hash or c_hash
			// claims.
			var token = new Token("id_token") { Client = request.Client, Lifetime = request.Client == null ? 300 : request.Client.IdentityTokenLifetime, Issuer = IssuerUri };
			token.Audience = request.Client == null ? null : request.Client.ClientId;
			token.Claims.AddRange(await GetClaimsAsync(request, true));
			return token;
		}

		public virtual async Task<Token> CreateAccessTokenAsync(TokenCreationRequest request)
		{
			var token = new Token("access_token") { Client = request.Client, Lifetime = request.Client == null ? 3600 : request.Client.AccessTokenLifetime, Issuer = IssuerUri };
			token.Audience = token.Issuer == null ? null : token.Issuer + "/resources";
			token.Claims.AddRange(await GetClaimsAsync(request, false));
			return token;
		}

		/// <summary>
		/// This stub raises no token-issued event and signs any token that is not a reference
		/// access token, while IdentityServer3 raises that event through the event service and
		/// throws for a type other than an identity or access token.
		/// </summary>
		public virtual async Task<string> CreateSecurityTokenAsync(Token token)
		{
			if (token.Type == "access_token" && token.Client != null && token.Client.AccessTokenType == AccessTokenType.Reference)
			{
				var handle = Guid.NewGuid().ToString("N");
				if (_tokenHandles == null)
				{
					throw new InvalidOperationException("No token handle store is configured.");
				}

				await _tokenHandles.StoreAsync(handle, token);
				return handle;
			}

			if (_signingService == null)
			{
				throw new InvalidOperationException("No token signing service is configured.");
			}

			return await _signingService.SignTokenAsync(token);
		}

		/// <summary>The issuer: the options' IssuerUri, else the base address of the request's identity server.</summary>
		private string IssuerUri
		{
			get
			{
				return _options != null && _options.IssuerUri != null ? _options.IssuerUri
					: _owinEnvironmentService == null ? null : _owinEnvironmentService.Environment.GetIdentityServerBaseUrl().TrimEnd('/');
			}
		}

		private async Task<IEnumerable<Claim>> GetClaimsAsync(TokenCreationRequest request, bool identity)
		{
			if (_claimsProvider != null)
			{
				return identity
					? await _claimsProvider.GetIdentityTokenClaimsAsync(request.Subject, request.Client, request.Scopes, request.IncludeAllIdentityClaims)
					: await _claimsProvider.GetAccessTokenClaimsAsync(request.Subject, request.Client, request.Scopes);
			}

			var claims = new List<Claim>();
			if (request.Subject != null)
			{
				claims.AddRange(request.Subject.Claims.Where(c => c.Type == "sub"));
			}

			if (request.Client != null)
			{
				claims.Add(new Claim("client_id", request.Client.ClientId ?? string.Empty));
			}

			if (request.Scopes != null)
			{
				claims.AddRange(request.Scopes.Select(s => new Claim("scope", s.Name)));
			}

			return claims;
		}
	}
}
