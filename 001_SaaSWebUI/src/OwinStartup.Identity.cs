/*
 * Adds a loginId claim to a signed-in identity by finding the identity store row whose login id or
 * primary email equals the identity's email claim, else its sub claim.
 */
using System;
using System.Security.Claims;
using DataLayer;
using Microsoft.Owin;

namespace SaaS.WebUI
{
    public static partial class OwinStartup
    {
        /// <summary>
        /// Adds the tenant's login id to a signed-in identity that carries only the subject or email of the sign-in server.
        /// </summary>
        private static void OnIdentityCreated(IOwinContext context, ClaimsIdentity identity)
        {
            // An identity that already has loginId is left alone, so no second claim is added.
            if (identity == null || identity.FindFirst("loginId") != null)
            {
                return;
            }
            string subject = identity.FindFirst("email")?.Value ?? identity.FindFirst("sub")?.Value;
            // Without a subject or a tenant id claim, no lookup is made.
            if (string.IsNullOrEmpty(subject) || GetTenantIdClaim(identity) == null)
            {
                return;
            }

            using (var connection = GetDatabaseConnection(identity, out ISessionContext heatSessionContext))
            using (var query = new Query { Connection = connection })
            {
                query.AddField(IdentityStore.LoginIDFieldName);
                query.AddTable(new IdentityStore(heatSessionContext).IdentityStoreTableName);
                query.AddWhere(r => (r.tf[IdentityStore.LoginIDFieldName] == subject) || (r.tf[IdentityStore.PrimaryEmailFieldName] == subject));
                foreach (Record r in query)
                {
                    identity.AddClaim(new Claim("loginId", (string)r.tf[IdentityStore.LoginIDFieldName]));
                    // Only the first matching row is used, giving at most one claim.
                    break;
                }
            }
        }
    }
}
