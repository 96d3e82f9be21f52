/*
 * Persists IdentityServer token handles as OpenIDToken records through the config service. It sets
 * the key, type, subject, client, expiry and JSON form of the token. Everything except storing
 * comes from OIDCBaseTokenStore.
 */
using System;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using CentralConfig.Contract;

namespace SaaS.WebUI.IdentityServer
{
	public class OIDCTokenHandleStore : OIDCBaseTokenStore<Token>, ITokenHandleStore
	{
		public OIDCTokenHandleStore(IScopeStore scopeStore, IClientStore clientStore)
			: base(OIDCTokenType.TokenHandle, scopeStore, clientStore)
		{
		}

		public override Task StoreAsync(string key, Token value)
		{
			// Expiry counts from the current UTC time plus Lifetime seconds, not from the token's
			// creation time. For example, 3600 stores an expiry one hour after the save.
			var token = new OpenIDToken
			{
				Key = key,
				TokenType = tokenType,
				SubjectId = value.SubjectId,
				ClientId = value.ClientId,
				Expiry = DateTime.UtcNow.AddSeconds(value.Lifetime),
				JsonCode = ConvertToJson(value)
			};
			// Upsert: a repeated key overwrites the earlier record.
			ConfigService.UpsertOpenIDToken(token);

			return Task.FromResult<object>(null);
		}
	}
}
