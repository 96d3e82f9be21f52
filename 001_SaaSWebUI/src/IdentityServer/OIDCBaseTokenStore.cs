/*
 * Generic base for token stores that keep IdentityServer tokens as JSON records in the config
 * service, filtered by a numeric token type fixed at construction. Derived classes build and
 * upsert the record in StoreAsync. The base handles lookup by key, deletion, listing per subject
 * and revocation per subject and client. Serialization uses converters for claims, principals,
 * clients and scopes, and the client and scope converters resolve against the injected stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CentralConfig.Contract;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using Newtonsoft.Json;
using Ninject;
using SaaS.WebUI.IdentityServer.Converters;
using System.Threading.Tasks;

namespace SaaS.WebUI.IdentityServer
{
    public abstract class OIDCBaseTokenStore<T> where T : class
    {
        protected readonly IScopeStore scopeStore;
        protected readonly IClientStore clientStore;
        protected readonly short tokenType;        
        protected IOIDCConfigService ConfigService;

        protected OIDCBaseTokenStore(OIDCTokenType tokenType, IScopeStore scopeStore, IClientStore clientStore) 
        {
            this.tokenType = (short)tokenType;
            this.scopeStore = scopeStore ?? throw new ArgumentNullException(nameof(scopeStore));
            this.clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
            // Taken from the global Ninject kernel instead of the constructor, so the kernel must
            // be set up before any store is created.
            this.ConfigService = NinjectUtils.Kernel.Get<IOIDCConfigService>();
        }


        /// <summary>
        /// A new settings object is built on each call, so the client and scope converters always
        /// use this instance's stores.
        /// </summary>
        private JsonSerializerSettings GetJsonSerializerSettings() => new JsonSerializerSettings
        {
            Converters = { 
                new ClaimConverter(),
                new ClaimsPrincipalConverter(),
                new ClientConverter(clientStore),
                new ScopeConverter(scopeStore),
            },
        };

        public abstract Task StoreAsync(string key, T value);

        protected string ConvertToJson(T value) => JsonConvert.SerializeObject(value, GetJsonSerializerSettings());
        public T ConvertFromJson(string json) => JsonConvert.DeserializeObject<T>(json, GetJsonSerializerSettings());

        public Task<T> GetAsync(string key) { 
            var jsonToken = ConfigService.GetOpenIDToken(key);
            if (jsonToken != null)
            {
                var token = ConvertFromJson(jsonToken.JsonCode);
                return Task.FromResult(token);
            }
            // An unknown key gives a null token instead of an exception.
            return Task.FromResult(default(T));
        }

        public Task RemoveAsync(string key)
        {
            ConfigService.DeleteOpenIDToken(key);
            return Task.FromResult<object>(null);
        }

        public Task<IEnumerable<ITokenMetadata>> GetAllAsync(string subject)
        {
            // Passing null as the client lists the subject's tokens for every client. The Select
            // is lazy, so deserialization happens when the caller enumerates. Each T must
            // implement ITokenMetadata, or the Cast throws at that point.
            return Task.FromResult(ConfigService.GetOpenIDTokens(subject, null, tokenType).Select(
                t => ConvertFromJson(t.JsonCode)
                ).Cast<ITokenMetadata>());
        }

        public Task RevokeAsync(string subject, string client)
        {
            ConfigService.DeleteOpenIDTokens(subject, client, tokenType);
            return Task.FromResult<object>(null);
        }
    }
}
