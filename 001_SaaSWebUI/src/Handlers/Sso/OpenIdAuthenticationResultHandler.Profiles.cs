using System;
using DataLayer;
using DotNetOpenAuth.OpenId.Extensions.AttributeExchange;

namespace SaaS.WebUI.Handlers.Sso
{
    public partial class OpenIdAuthenticationResultHandler
    {
        /// <summary>
        /// True when a profile of the identity store already has the email address.
        /// </summary>
        private static bool ExternalEmailFromOpenId(SessionContext userContext, string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }
            var identityStore = new IdentityStore(userContext);
            using (var connection = new Connection(userContext))
            using (var query = new Query() { Connection = connection })
            {
                query.AddField(IdentityStore.RecIdFieldName);
                query.AddTable(identityStore.IdentityStoreTableName);
                query.AddWhere(r => r.tf[IdentityStore.PrimaryEmailFieldName] == email);
                foreach (Record r in query)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the profile of a user who signed in with the OpenID provider for the first time.
        /// </summary>
        private static void CreateUserFromOpenIdResponse(FetchResponse fetchResponse, string appId, string providerName, string loginId)
        {
            throw new NotImplementedException();
        }
    }
}
