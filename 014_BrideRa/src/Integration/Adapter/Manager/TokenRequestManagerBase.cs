/*
 * Gets a tenant's access token from its ClientRegistration row, where the tokens are stored
 * encrypted, and renews it over HTTP when it is near expiry or a renewal is forced. GetInstance
 * caches one instance per tenant id. GetAccessTokenAsync decrypts the stored tokens and reads the
 * JWT's exp claim through SecondsLeft. When a renewal is needed it posts to the registration URL
 * and saves a successful result through UpdateTokenDataToEncrypted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;
using CentralConfig.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServiceManager.Service.Common;

namespace BrideRa.Integration.Adapter.Manager
{
    /// <summary>
    /// Obtains and stores the access tokens of a tenant's service account at the identity provider; one manager per tenant.
    /// </summary>
    public class TokenRequestManagerBase : ITokenRequestManager
    {
        /// <summary>
        /// Keyed case-insensitively, so tenant ids that differ only in case share one instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TokenRequestManagerBase> Instances = new ConcurrentDictionary<string, TokenRequestManagerBase>(StringComparer.OrdinalIgnoreCase);

        protected TokenRequestManagerBase(string tenantId)
        {
            TenantId = tenantId;
        }

        public string TenantId { get; }

        public static TokenRequestManagerBase GetInstance(string tenantId, object settings = null)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new ArgumentNullException(nameof(tenantId));
            }
            // Under concurrent first calls GetOrAdd may run the factory more than once, but only
            // one instance is kept and returned to every caller.
            return Instances.GetOrAdd(tenantId, t => new TokenRequestManagerBase(t));
        }

        public virtual async Task<NeuronsAccessTokenResponse> GetAccessTokenAsync(string tenantId, bool getRefreshToken, bool forceRenew)
        {
            // the tenant's stored (encrypted) tokens; a token that is expired or to be renewed is renewed with the refresh token
            var config = ServiceFactory.GetService<IConfigServiceAPI>();
            string recId = null, url = null, clientId = null, scope = null, grantType = null, jwt = null, refreshToken = null;
            using (var connection = new global::DataLayer.Connection(tenantId))
            {
                var query = new global::DataLayer.Query { Connection = connection };
                query.AddTable(new global::DataLayer.QuerySyntax.Table("ClientRegistration", "c"));
                query.AddFields("c.RecId", "c.ClientId", "c.ClientRegistrationUrl", "c.Scope", "c.RefreshTokenGrantType", "c.JWT", "c.RefreshToken");
                // Only the first row is used; with no row every value stays null.
                foreach (var r in query)
                {
                    recId = r.tf["c.RecId"].FetchString();
                    clientId = r.tf["c.ClientId"].FetchString();
                    url = r.tf["c.ClientRegistrationUrl"].FetchString();
                    scope = r.tf["c.Scope"].FetchString();
                    grantType = r.tf["c.RefreshTokenGrantType"].FetchString();
                    jwt = config.Decrypt(r.tf["c.JWT"].FetchString(), tenantId);
                    refreshToken = config.Decrypt(r.tf["c.RefreshToken"].FetchString(), tenantId);
                    break;
                }
            }
            // A missing stored token returns an error code instead of throwing:
            // no_client_registration when no row was read, no_token when the row has no token.
            if (string.IsNullOrEmpty(jwt))
                return new NeuronsAccessTokenResponse { error = recId == null ? "no_client_registration" : "no_token" };

            int expiresIn = SecondsLeft(jwt);
            // The stored token is reused only with more than 60 seconds left and no forced
            // renewal; 30 seconds left, or a non-JWT for which SecondsLeft gives 0, leads to a
            // renewal.
            if (!forceRenew && expiresIn > 60)
                return new NeuronsAccessTokenResponse { access_token = jwt, refresh_token = getRefreshToken ? refreshToken : null, token_type = "Bearer", expires_in = expiresIn };

            using (var client = new HttpClient())
            {
                // An empty scope falls back to eventstore.write and an empty grant type to
                // refresh_token; a null refresh token is sent as an empty string.
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "client_id", clientId },
                    { "scope", string.IsNullOrEmpty(scope) ? "eventstore.write" : scope },
                    { "grant_type", string.IsNullOrEmpty(grantType) ? "refresh_token" : grantType },
                    { "refresh_token", refreshToken ?? string.Empty }
                });
                var response = await client.PostAsync(url, form).ConfigureAwait(false);
                var renewed = JsonConvert.DeserializeObject<NeuronsAccessTokenResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Only a response with no error and a token is saved; an error response, or a body
                // that deserializes to null, is returned as it is.
                if (renewed != null && string.IsNullOrEmpty(renewed.error) && !string.IsNullOrEmpty(renewed.access_token))
                    UpdateTokenDataToEncrypted(renewed, recId);
                return renewed;
            }
        }

        /// <summary>
        /// Writes to this manager's TenantId database, encrypting both tokens, stamping the current
        /// UTC time, and updating only the row whose RecId matches.
        /// </summary>
        public virtual void UpdateTokenDataToEncrypted(NeuronsAccessTokenResponse tokenResponse, string clientRegistrationId)
        {
            var config = ServiceFactory.GetService<IConfigServiceAPI>();
            using (var connection = new global::DataLayer.Connection(TenantId))
            using (var update = new global::DataLayer.Update("ClientRegistration") { Connection = connection })
            {
                update.SetValue("JWT", config.Encrypt(tokenResponse.access_token, TenantId));
                update.SetValue("RefreshToken", config.Encrypt(tokenResponse.refresh_token, TenantId));
                update.SetValue("RefreshTokenCreationTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == clientRegistrationId);
                update.Execute();
            }
        }

        // seconds until the "exp" claim of a JSON web token; 0 for a token that is not one
        private static int SecondsLeft(string jwt)
        {
            string[] parts = jwt.Split('.');
            if (parts.Length != 3)
                return 0;
            // Converts base64url to base64 and pads to a multiple of four, e.g. a 10-character
            // payload gets (4 - 2) % 4 = 2 '=' signs, while a 12-character one gets none.
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            long? exp = (long?)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["exp"];
            // A missing exp gives 0, and a past exp is clamped to 0 rather than going negative.
            return exp == null ? 0 : (int)Math.Max(0, exp.Value - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
    }
}
