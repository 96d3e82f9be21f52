/*
 * Reads and updates the tenant's ClientRegistration row, which holds the client credentials,
 * device-flow codes and tokens used with the Neurons identity provider. GetClientRegistration maps
 * the first row returned into a ClientRegistrationModel, sets TenantId from the session's
 * application id, and returns null when no row exists. UpdateDeviceRegnData writes the device
 * code, user code and verification URL from a device registration back onto the row with the
 * registration's RecId. The caller therefore needs a registration already read by
 * GetClientRegistration.
 */
using System;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class NeuronsDeviceRegistrationHandler
    {
        private ClientRegistrationModel GetClientRegistration(global::DataLayer.ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            // the tenant's client registration at the Neurons identity provider (one row)
            using (var connection = new global::DataLayer.Connection(context))
            {
                var query = new global::DataLayer.Query { Connection = connection };
                query.AddTable(new global::DataLayer.QuerySyntax.Table("ClientRegistration", "c"));
                query.AddFields("c.RecId", "c.Name", "c.ClientId", "c.ClientSecret", "c.IsOnPremise", "c.DeviceCode", "c.UserCode", "c.VerificationUrl", "c.ClientRegistrationUrl",
                    "c.Scope", "c.JWTGrantType", "c.RefreshTokenGrantType", "c.RefreshTokenCreationTime", "c.JWT", "c.RefreshToken");
                // Only the first row is read: the return inside the loop ends the enumeration, and
                // the using block then disposes the connection.
                foreach (var r in query)
                {
                    // TenantId is not one of the fetched columns; it comes from the session.
                    return new ClientRegistrationModel
                    {
                        RecId = r.tf["c.RecId"].FetchString(),
                        Name = r.tf["c.Name"].FetchString(),
                        ClientId = r.tf["c.ClientId"].FetchString(),
                        ClientSecret = r.tf["c.ClientSecret"].FetchString(),
                        IsOnPremise = r.tf["c.IsOnPremise"].FetchBool(),
                        DeviceCode = r.tf["c.DeviceCode"].FetchString(),
                        UserCode = r.tf["c.UserCode"].FetchString(),
                        VerificationUrl = r.tf["c.VerificationUrl"].FetchString(),
                        ClientRegistrationUrl = r.tf["c.ClientRegistrationUrl"].FetchString(),
                        Scope = r.tf["c.Scope"].FetchString(),
                        JWTGrantType = r.tf["c.JWTGrantType"].FetchString(),
                        RefreshTokenGrantType = r.tf["c.RefreshTokenGrantType"].FetchString(),
                        RefreshTokenCreationTime = r.tf["c.RefreshTokenCreationTime"].FetchDateTime(),
                        JWT = r.tf["c.JWT"].FetchString(),
                        RefreshToken = r.tf["c.RefreshToken"].FetchString(),
                        TenantId = context.ApplicationID()
                    };
                }
            }
            return null;
        }

        private void UpdateDeviceRegnData(global::DataLayer.ISessionContext context, DeviceRegistrationModel deviceRegistration, ClientRegistrationModel clientRegistration)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            // the device code that CreateToken exchanges, and where the user approves the device
            using (var connection = new global::DataLayer.Connection(context))
            using (var update = new global::DataLayer.Update("ClientRegistration") { Connection = connection })
            {
                update.SetValue("DeviceCode", deviceRegistration.DeviceCode);
                update.SetValue("UserCode", deviceRegistration.UserCode);
                // The complete verification URI is preferred; the plain one is stored only when
                // the complete one is null, so an empty complete URI is stored as empty.
                update.SetValue("VerificationUrl", deviceRegistration.VerificationUriComplete ?? deviceRegistration.VerificationUri);
                // Only the row whose RecId matches the given registration is updated; any other
                // rows in the table stay as they are.
                update.AddWhere(r => r.tf["RecId"] == clientRegistration.RecId);
                update.Execute();
            }
        }
    }
}
