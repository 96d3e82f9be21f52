/*
 * Stores OWIN cookie sessions through the central configuration service: the cookie carries only a
 * key, and the serialized ticket lives in an OpenID token record. StoreAsync creates a key,
 * RenewAsync overwrites the record under an existing key, RetrieveAsync reads and deserializes it,
 * and RemoveAsync deletes it. The work runs synchronously, and each returned task is already
 * complete.
 */
using System;
using System.Threading.Tasks;
using CentralConfig.Contract;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler.Serializer;
using Owin;

namespace Uno.Authentication.CentralConfigSession
{
    /// <summary>
    /// Keeps the authentication tickets of the cookie sessions in the central configuration database.
    /// </summary>
    public class CentralConfigSessionStore : IAuthenticationSessionStore
    {
        // the tickets are kept beside the identity server's tokens (OIDCTokenType 1-3), so the token clean-up drops expired ones
        private const short SessionTicketTokenType = 4;
        private const string KeyPrefix = "OwinSession:";

        private readonly CentralConfigSessionStoreOptions _options;

        public CentralConfigSessionStore(IAppBuilder app, CentralConfigSessionStoreOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Resolved on each access; with no registry configured, a new OdbConnectionRegistry is
        /// created every time.
        /// </summary>
        private IConfigServiceAPI ConfigService => (_options.ConnectionRegistry ?? new OdbConnectionRegistry()).ConfigService;

        public Task<string> StoreAsync(AuthenticationTicket ticket)
        {
            // The prefix followed by 32 hex digits without dashes.
            string key = KeyPrefix + Guid.NewGuid().ToString("N");
            Save(key, ticket);
            return Task.FromResult(key);
        }

        public Task RenewAsync(string key, AuthenticationTicket ticket)
        {
            Save(key, ticket);
            return Task.FromResult(0);
        }

        public Task<AuthenticationTicket> RetrieveAsync(string key)
        {
            OpenIDToken token = ConfigService.GetOpenIDToken(key);
            // A missing record, a record of another token type under the same key, or an empty
            // payload all read as no session.
            if (token == null || token.TokenType != SessionTicketTokenType || string.IsNullOrEmpty(token.JsonCode))
            {
                return Task.FromResult<AuthenticationTicket>(null);
            }

            return Task.FromResult(DataSerializers.Ticket.Deserialize(Convert.FromBase64String(token.JsonCode)));
        }

        public Task RemoveAsync(string key)
        {
            ConfigService.DeleteOpenIDToken(key);
            return Task.FromResult(0);
        }

        private void Save(string key, AuthenticationTicket ticket)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));

            // A ticket without ExpiresUtc is stored as never expiring (DateTime.MaxValue); the
            // OWIN ticket serializer's bytes go base64-encoded into JsonCode.
            ConfigService.UpsertOpenIDToken(new OpenIDToken
            {
                Key = key,
                TokenType = SessionTicketTokenType,
                SubjectId = ticket.Identity?.FindFirst("sub")?.Value,
                Expiry = ticket.Properties.ExpiresUtc?.UtcDateTime ?? DateTime.MaxValue,
                JsonCode = Convert.ToBase64String(DataSerializers.Ticket.Serialize(ticket))
            });
        }
    }
}
