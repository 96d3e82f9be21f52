/*
 * Looks up and provisions externally authenticated users in the identity store.
 * ExternalEmailFromOpenId checks whether any profile already has an email address.
 * CreateUserFromOpenIdResponse takes the email and name attributes from an attribute-exchange
 * response and passes them to CreateExternalUser. That method works under an API session for the
 * application: it finds the provider by name, checks that the login id is free, and then inserts
 * the profile, an external-login row and the role assignments. All of these rows share one
 * connection and one timestamp.
 */
using System;
using DataLayer;
using DotNetOpenAuth.OpenId.Extensions.AttributeExchange;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Handlers.Sso
{
    public partial class OpenIdAuthenticationResultHandler
    {
        /// <summary>
        /// True when a profile of the identity store already has the email address.
        /// </summary>
        private static bool ExternalEmailFromOpenId(SessionContext userContext, string email)
        {
            // A null or empty email gives false without a query.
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
                // The first matching record is enough, and the loop returns on it; with no rows,
                // control falls through to false.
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
            // Reads the email, first-name and last-name attributes of the attribute-exchange
            // schema, in that order, into the matching parameters.
            CreateExternalUser(appId, providerName, loginId, GetAttributeValue(fetchResponse, "http://axschema.org/contact/email"),
                GetAttributeValue(fetchResponse, "http://axschema.org/namePerson/first"), GetAttributeValue(fetchResponse, "http://axschema.org/namePerson/last"));
        }

        /// <summary>
        /// Creates the employee profile and external login of a user whom an external provider signed in for the first time
        /// (OpenID, SAML and OIDC auto-provisioning), with the status and roles that the self-registration settings give new users;
        /// a login id that a profile already has is refused, as self-registration refuses it.
        /// </summary>
        internal static void CreateExternalUser(string appId, string providerName, string loginId, string email, string firstName, string lastName)
        {
            // The connection's session comes from AuthenticateAPI for appId and not from any user
            // session, and every later query and insert uses it.
            using (var connection = new Connection(new SessionContext(Management.ManagementInstance.AuthenticateAPI(appId, true))))
            {
                string authProviderRecId = null;
                using (var query = new Query { Connection = connection })
                {
                    query.AddField("RecId");
                    query.AddTable("Bradalin_AuthenticationProvider");
                    query.AddWhere(r => r.tf["Name"] == providerName);
                    // Only the first provider row with that name is used; break stops at it.
                    foreach (Record r in query)
                    {
                        authProviderRecId = (string)r.tf["RecId"];
                        break;
                    }
                }
                if (authProviderRecId == null)
                {
                    // When no provider row matched, ThrowInternalError is called with an
                    // access-denied message and a detail that names the provider.
                    ThrowInternalError(S._S("Access denied"), S._S("No OpenID provider '{0}'", providerName));
                }

                // The profile login id is the email when there is one and the provider's login id
                // otherwise, so an empty email with loginId "u123" gives "u123".
                string profileLoginId = string.IsNullOrEmpty(email) ? loginId : email;
                SelfRegistrationController.CheckLoginIdIsFree(connection, IdentityStore.GetIdentityStoreTableName(connection), profileLoginId);

                // When no settings are found, a default settings object is used instead, and the
                // status columns are written only when both DefaultStatus and DefaultStatus_Valid
                // are non-empty.
                var settings = SelfRegistrationController.GetSelfRegistrationSettings(connection) ?? new SelfRegistrationSettings();
                // One UTC instant stamps the created and modified columns of every row inserted
                // below.
                var now = DateTime.UtcNow;
                // The profile RecId is made first because the external-login row uses it as
                // OwnerId and each role assignment uses it as SourceId.
                string profileRecId = ODB.NewGuid(appId);
                using (var insert = new Insert(IdentityStore.GetIdentityStoreTableName(connection)) { Connection = connection })
                {
                    insert.SetValue(IdentityStore.RecIdFieldName, profileRecId);
                    insert.SetValue(IdentityStore.LoginIDFieldName, profileLoginId);
                    insert.SetValue(IdentityStore.PrimaryEmailFieldName, email);
                    insert.SetValue("FirstName", firstName);
                    insert.SetValue("LastName", lastName);
                    // Trim removes the padding when a name part is missing: "Ann" with a null last
                    // name gives "Ann", and two null names give an empty string.
                    insert.SetValue("DisplayName", (firstName + " " + lastName).Trim());
                    insert.SetValue("IsInternalAuth", false);
                    insert.SetValue("IsExternalAuth", true);
                    // ExternalAuthLoginId always keeps the provider's login id, even when the
                    // profile login id is the email.
                    insert.SetValue("ExternalAuthLoginId", loginId);
                    insert.SetValue("ProfileType", "Employee");
                    if (!string.IsNullOrEmpty(settings.DefaultStatus) && !string.IsNullOrEmpty(settings.DefaultStatus_Valid))
                    {
                        insert.SetValue("Status", settings.DefaultStatus);
                        insert.SetValue("Status_Valid", settings.DefaultStatus_Valid);
                    }
                    insert.SetValue("CreatedBy", "System");
                    insert.SetValue("LastModBy", "System");
                    insert.SetValue("CreatedDateTime", now);
                    insert.SetValue("LastModDateTime", now);
                    insert.Execute();
                }
                // Links the provider's login id to the new profile and to the provider's RecId,
                // and AuthProvider_Category names the provider table.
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
                // AssignRoles is split on commas without trimming, so "A,B" inserts two
                // assignments with TargetIds from GetRoleId, and an empty value inserts none.
                foreach (var role in string.IsNullOrEmpty(settings.AssignRoles) ? new string[0] : settings.AssignRoles.Split(','))
                {
                    using (var insert = new Insert("Frs_def_role_assignment") { Connection = connection })
                    {
                        insert.SetValue("RecId", ODB.NewGuid(appId));
                        insert.SetValue("SourceId", profileRecId);
                        insert.SetValue("TargetId", SelfRegistrationController.GetRoleId(connection, role));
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
}
