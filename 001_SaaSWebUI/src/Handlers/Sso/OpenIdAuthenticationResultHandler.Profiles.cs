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
            string email = GetAttributeValue(fetchResponse, "http://axschema.org/contact/email");
            string firstName = GetAttributeValue(fetchResponse, "http://axschema.org/namePerson/first");
            string lastName = GetAttributeValue(fetchResponse, "http://axschema.org/namePerson/last");
            using (var connection = new Connection(appId))
            {
                string authProviderRecId = null;
                using (var query = new Query { Connection = connection })
                {
                    query.AddField("RecId");
                    query.AddTable("Bradalin_AuthenticationProvider");
                    query.AddWhere(r => r.tf["Name"] == providerName);
                    foreach (Record r in query)
                    {
                        authProviderRecId = (string)r.tf["RecId"];
                        break;
                    }
                }
                if (authProviderRecId == null)
                {
                    ThrowInternalError(S._S("Access denied"), S._S("No OpenID provider '{0}'", providerName));
                }

                var now = DateTime.UtcNow;
                string profileRecId = ODB.NewGuid(appId);
                using (var insert = new Insert(IdentityStore.GetIdentityStoreTableName(connection)) { Connection = connection })
                {
                    insert.SetValue(IdentityStore.RecIdFieldName, profileRecId);
                    insert.SetValue(IdentityStore.LoginIDFieldName, string.IsNullOrEmpty(email) ? loginId : email);
                    insert.SetValue(IdentityStore.PrimaryEmailFieldName, email);
                    insert.SetValue("FirstName", firstName);
                    insert.SetValue("LastName", lastName);
                    insert.SetValue("DisplayName", (firstName + " " + lastName).Trim());
                    insert.SetValue("IsInternalAuth", false);
                    insert.SetValue("IsExternalAuth", true);
                    insert.SetValue("ExternalAuthLoginId", loginId);
                    insert.SetValue("CreatedBy", "System");
                    insert.SetValue("LastModBy", "System");
                    insert.SetValue("CreatedDateTime", now);
                    insert.SetValue("LastModDateTime", now);
                    insert.Execute();
                }
                using (var insert = new Insert("Bradalin_ExternalLogin") { Connection = connection })
                {
                    insert.SetValue("RecId", ODB.NewGuid(appId));
                    insert.SetValue("Login", loginId);
                    insert.SetValue("OwnerId", profileRecId);
                    insert.SetValue("AuthProvider_RecID", authProviderRecId);
                    insert.SetValue("AuthProvider_Category", "Bradalin_AuthenticationProvider");
                    insert.SetValue("CreatedBy", "System");
                    insert.SetValue("LastModBy", "System");
                    insert.SetValue("CreatedDateTime", now);
                    insert.SetValue("LastModDateTime", now);
                    insert.Execute();
                }
            }
        }
    }
}
