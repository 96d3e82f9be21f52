/*
 * Persists IdentityServer refresh tokens as OpenIDToken records through the config service. Only
 * storing is defined here, and everything else comes from OIDCBaseTokenStore.
 */
using System;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using CentralConfig.Contract;

namespace SaaS.WebUI.IdentityServer
{
	public class OIDCRefreshTokenStore : OIDCBaseTokenStore<RefreshToken>, IRefreshTokenStore
	{
		public OIDCRefreshTokenStore(IScopeStore scopeStore, IClientStore clientStore)
			: base(OIDCTokenType.RefreshToken, scopeStore, clientStore)
		{
		}

		public override Task StoreAsync(string key, RefreshToken value)
		{
			// Expiry is the creation time plus LifeTime seconds. For example, a token created at
			// 10:00 with LifeTime 3600 expires at 11:00. Taking DateTime from the DateTimeOffset
			// drops the offset.
			var token = new OpenIDToken
			{
				Key = key,
				TokenType = tokenType,
				SubjectId = value.SubjectId,
				ClientId = value.ClientId,
				Expiry = value.CreationTime.AddSeconds(value.LifeTime).DateTime,
				JsonCode = ConvertToJson(value)
			};
			// Upsert: storing under an existing key replaces that record.
			ConfigService.UpsertOpenIDToken(token);

			return Task.FromResult<object>(null);
		}
	}
}
