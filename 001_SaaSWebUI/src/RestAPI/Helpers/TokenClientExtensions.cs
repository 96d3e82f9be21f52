/*
 * Extension for the IdentityModel TokenClient that sends a resource owner password request. The
 * public properties of an optional object become extra form parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdentityModel.Client;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public static class TokenClientExtensions
    {
        /// <summary>
        /// Resource owner password request; the public properties of <paramref name="extra"/> are sent as additional form parameters.
        /// </summary>
        public static Task<TokenResponse> RequestResourceOwnerPasswordAsync(this TokenClient client, string userName, string password, string scope, object extra = null)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            // Properties with a null or empty value are left out: new { acr_values = "x", foo = ""
            // } sends only acr_values=x.
            var parameters = extra == null
                ? new Dictionary<string, string>()
                : extra.GetType().GetProperties()
                    .Select(p => new KeyValuePair<string, string>(p.Name, p.GetValue(extra)?.ToString()))
                    .Where(p => !string.IsNullOrEmpty(p.Value))
                    .ToDictionary(p => p.Key, p => p.Value);
            return client.RequestPasswordTokenAsync(userName, password, scope, parameters);
        }
    }
}
