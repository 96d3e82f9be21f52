/*
 * Looks up the role records linked to a user, and reads or updates the first ClientRegistration
 * row used for device-code sign-in. The role lookup uses metadata to resolve the user table's
 * relationship to RoleTableRef, then joins through that relationship. The registration methods
 * read and write the ClientRegistration table directly. UpdateDeviceRegnData needs a
 * ClientRegistration that GetClientRegistration returned earlier, because its RecId selects the
 * row to write. Each method opens and disposes its own Connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Security;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public partial class IPCMServiceController
    {
        /// <summary>
        /// Compared against TableExtension.TableRefFromRelationshipKey results and passed to
        /// AddRelatedTable. It must equal what that call returns for the role relationship key, or
        /// no roles are found.
        /// </summary>
        private const string RoleTableRef = "Bradalin_def_role#";

        /// <summary>
        /// Returns distinct, non-empty role RecIds for the user, in query order. The list is empty,
        /// never null, when the current user table, its relationships or a role relationship is
        /// missing, or when no role rows join.
        /// </summary>
        private static List<string> GetListOfRolesForUser(DataLayer.ISessionContext context, string userRecId)
        {
            var result = new List<string>();
            ITableMetaData userTable = Authorization.GetCurrentUserTable(context);
            if (userTable == null || userTable.Relationships == null)
            {
                return result;
            }

            // Only the first relationship whose key resolves to RoleTableRef is used, and its Tag
            // drives the join below.
            var relationship = userTable.Relationships
                .Where(p => TableExtension.TableRefFromRelationshipKey(p.Key) == RoleTableRef)
                .Select(p => p.Value)
                .FirstOrDefault();
            if (relationship == null)
            {
                return result;
            }

            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context, false) { Connection = connection };
                var users = query.AddTable(userTable.TableRef);
                // This is an inner join, so a user with no linked roles yields no rows and the
                // list stays empty.
                var roles = query.AddRelatedTable("roles", RoleTableRef, users, relationship.Tag, QueryJoinKind.InnerJoin);
                query.AddFields(roles.TableKey, "RecId");
                query.AddWhere(r => r.of[users.TableKey, "RecId"] == (DataValue)userRecId);
                foreach (Record r in query)
                {
                    var roleRecId = r.of[roles.TableKey, "RecId"].GetString();
                    // Skips blank ids and duplicates; for example, rows r1, r1, r2 give [r1, r2].
                    if (!string.IsNullOrEmpty(roleRecId) && !result.Contains(roleRecId))
                    {
                        result.Add(roleRecId);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first ClientRegistration row, mapped field by field, or null when the table
        /// is empty. TenantId comes from the session's application id, not from the table.
        /// </summary>
        private ClientRegistration GetClientRegistration(DataLayer.ISessionContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // the tenant's client registration at the Neurons identity provider (one row, 38-integ.sql)
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable("ClientRegistration");
                query.AddFields("RecId", "Name", "ClientId", "ClientSecret", "IsOnPremise", "DeviceCode", "UserCode", "VerificationUrl", "ClientRegistrationUrl",
                    "Scope", "JWTGrantType", "RefreshTokenGrantType", "RefreshTokenCreationTime", "JWT", "RefreshToken");
                foreach (var r in query)
                {
                    // Returning inside the loop keeps only the first row and reads it while the
                    // query is still being enumerated.
                    return new ClientRegistration
                    {
                        RecId = r.tf["RecId"].FetchString(), Name = r.tf["Name"].FetchString(),
                        ClientId = r.tf["ClientId"].FetchString(), ClientSecret = r.tf["ClientSecret"].FetchString(),
                        IsOnPremise = r.tf["IsOnPremise"].FetchBool(), DeviceCode = r.tf["DeviceCode"].FetchString(),
                        UserCode = r.tf["UserCode"].FetchString(), VerificationUrl = r.tf["VerificationUrl"].FetchString(),
                        ClientRegistrationUrl = r.tf["ClientRegistrationUrl"].FetchString(), Scope = r.tf["Scope"].FetchString(),
                        JWTGrantType = r.tf["JWTGrantType"].FetchString(), RefreshTokenGrantType = r.tf["RefreshTokenGrantType"].FetchString(),
                        RefreshTokenCreationTime = r.tf["RefreshTokenCreationTime"].FetchDateTime(),
                        JWT = r.tf["JWT"].FetchString(), RefreshToken = r.tf["RefreshToken"].FetchString(),
                        TenantId = context.ApplicationID()
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Stores the device and user codes from a device authorization response on the
        /// registration row whose RecId matches clientRegistration.RecId. context is checked before
        /// any connection is opened.
        /// </summary>
        private void UpdateDeviceRegnData(DataLayer.ISessionContext context, DeviceRegistration deviceRegistration, ClientRegistration clientRegistration)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // the device code that GetTokenfromNeurons exchanges, and where the user approves the device
            using (var connection = new Connection(context))
            using (var update = new Update("ClientRegistration") { Connection = connection })
            {
                update.SetValue("DeviceCode", deviceRegistration.device_code);
                update.SetValue("UserCode", deviceRegistration.user_code);
                // Prefers the complete verification URI, which carries the user code, and falls
                // back to the plain URI when that is absent.
                update.SetValue("VerificationUrl", deviceRegistration.verification_uri_complete ?? deviceRegistration.verification_uri);
                update.AddWhere(r => r.tf["RecId"] == clientRegistration.RecId);
                update.Execute();
            }
        }
    }
}
