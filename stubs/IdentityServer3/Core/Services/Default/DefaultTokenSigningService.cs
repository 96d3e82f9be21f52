// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.Default.DefaultTokenSigningService, a token as a JWT signed (RS256) with the signing key service's certificate, under the key id it names.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;
using Microsoft.IdentityModel.Tokens;

namespace IdentityServer3.Core.Services.Default
{
	public class DefaultTokenSigningService : ITokenSigningService
	{
		private readonly ISigningKeyService _keys;

		public DefaultTokenSigningService(ISigningKeyService keys)
		{
			_keys = keys;
		}

		public virtual async Task<string> SignTokenAsync(Token token)
		{
			var certificate = await _keys.GetSigningKeyAsync();
			if (certificate == null || !certificate.HasPrivateKey)
			{
				throw new InvalidOperationException("The signing key service has no certificate with a private key.");
			}

			var header = new JwtHeader(new X509SigningCredentials(certificate, SecurityAlgorithms.RsaSha256));
			header["kid"] = await _keys.GetKidAsync(certificate);
			var created = token.CreationTime.UtcDateTime;
			var payload = new JwtPayload(token.Issuer, token.Audience, token.Claims, created, created.AddSeconds(token.Lifetime));
			return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload));
		}
	}
}
