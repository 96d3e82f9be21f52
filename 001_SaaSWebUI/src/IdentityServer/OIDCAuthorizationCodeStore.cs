/*
 * Persists IdentityServer authorization codes as records in the config service. StoreAsync wraps
 * each code in an OpenIDToken holding its key, token type, subject, client, expiry and JSON form,
 * then upserts it. Reads and deletes come from the base store.
 */
using System;
using System.Threading.Tasks;
using CentralConfig.Contract;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;

namespace SaaS.WebUI.IdentityServer
{
    public class OIDCAuthorizationCodeStore : OIDCBaseTokenStore<AuthorizationCode>, IAuthorizationCodeStore
    {
        public OIDCAuthorizationCodeStore(IScopeStore scopeStore, IClientStore clientStore) : base(OIDCTokenType.AuthorizationCode, scopeStore, clientStore) { /* Required */ }

        public override Task StoreAsync(string key, AuthorizationCode value)
        {
            var newValue = new OpenIDToken()
            {
                Key = key,
                TokenType = tokenType,
                SubjectId = value.SubjectId,
                ClientId = value.ClientId,
                Expiry = DateTime.UtcNow.AddSeconds(value.Client.AuthorizationCodeLifetime),
                JsonCode = ConvertToJson(value)
            };

            ConfigService.UpsertOpenIDToken(newValue);
            return Task.FromResult<object>(null);
        }
    }
}
