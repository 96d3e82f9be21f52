/*
 * Reads authentication data from the configuration database. It checks whether an active
 * identity-store user exists for a login and whether that user is a named user. It also fetches
 * the biometric token stored for a mobile device and lists the enabled external sign-in providers
 * with their default flags. Each method builds an AsyncQuery on a connection, adds a table, fields
 * and filters, and then reads only the rows it needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static DataLayer.QuerySyntax;
using Heat.Authentication.Sso.Contracts;
using HEAT.Legacy.Authentication.Sso;

namespace DataLayer.Security.SaaS
{
    public partial class AuthenticationSaaSAsync : IAuthenticationAsync
    {
        public async Task<AuthResult> AuthenticateUserAsync(string userName, ConnectionParams connParams)
        {
            // The flag column name is a local literal rather than a shared constant, and the
            // Select projection below uses the same variable, so both the field list and the
            // projection follow any change here.
            string IsNamedUserColumnName = "IsNamedUser";

            // The connection is created here and disposed when the block ends, so the query result
            // must be fully read before the method returns.
            using (Connection conn = await Connection.CreateAsync(connParams))
            {
                // The disabled-flag column name is taken from the identity store info rather than
                // a fixed constant, so the filter follows whatever column that info reports.
                IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(conn);

                using (AsyncQuery query = new AsyncQuery())
                {
                    query.Connection = conn;
                    query.AddTables(IdentityStore.GetIdentityStoreTableName(conn));
                    query.AddFields(LoginIDFieldName, IsNamedUserColumnName);
                    // A user counts as active when the disabled flag is false or null, so rows
                    // that never had the flag set are treated as enabled.
                    query.AddWhere(r => r.tf[LoginIDFieldName] == userName &&
                                        (r.tf[identityStoreInfo.IsDisabledFieldName] == null ||
                                         r.tf[identityStoreInfo.IsDisabledFieldName] == false));

                    try
                    {
                        // SingleOrDefaultAsync yields null when no active row matches, so callers
                        // get null for an unknown or disabled login. Only the named-user flag is
                        // filled in; LoginID is left unset on this path.
                        return await query.Select(r => new AuthResult
                        {
                            IsAuthenticatingUserNamed = r.tf[IsNamedUserColumnName].FetchBool()
                        })
                            .SingleOrDefaultAsync();
                    }
                    catch (InvalidOperationException)
                    {
                        // More than one active row for the same login makes the single-row read
                        // throw InvalidOperationException, which is rethrown as an
                        // AuthenticationSaaSException carrying the login ID.
                        throw new AuthenticationSaaSException(S._E("Multiple user records for login ID {0}.", userName));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the caller's connection and does not dispose it. Returns null when no registration
        /// row matches the device id.
        /// </summary>
        public async Task<string> GetBiometricTokenAsync(string deviceId, IConnection connection)
        {
            string biometricToken = null;

            using (AsyncQuery query = new AsyncQuery())
            {
                query.Connection = connection;
                query.AddTable("ivnt_MobileDeviceRegistration");
                query.AddFields("ivnt_DeviceId");
                query.AddFields("ivnt_BioMetricToken");
                query.AddWhere(r => r.tf["ivnt_DeviceId"] == deviceId);

                // The loop stops after the first record and no ordering is applied, so with
                // duplicate registrations for a device the row the database returns first supplies
                // the token.
                await foreach (Record r in query)
                {
                    biometricToken = r.tf["ivnt_BioMetricToken"].FetchString();
                    break;
                }
            }

            if (biometricToken != null)
            {
                return biometricToken;
            }

            return null;
        }


        /// <summary>
        /// Maps each enabled provider of the four listed types to its IsDefault flag. Keys compare
        /// case-sensitively through StringComparer.Ordinal.
        /// </summary>
        private static async Task<Dictionary<string, bool>> GetAllExternalAuthenticationProviders
        (
            IConnection connection
        )
        {
            using (AsyncQuery query = new AsyncQuery())
            {
                query.Connection = connection;


                query.AddFields("Name", "IsDefault");
                query.AddTable("Frs_AuthenticationProvider");
                 
                // The provider type column is matched against the enum member names produced by
                // ToString, so stored type values must equal those names exactly.
                string[] ssoProviderTypes = new [] {
                    ExternalAuthenticationType.Facebook.ToString(),
                    ExternalAuthenticationType.Google.ToString(),
                    ExternalAuthenticationType.Microsoft.ToString(),
                    ExternalAuthenticationType.SalesforceFinancialServicesCloud.ToString(),
                };

                // Two AddWhere calls combine, so a provider must both have a listed type and have
                // its disabled flag false or null.
                query.AddWhere(r=>SQLFunctions.In(r.tf[AuthenticationProviderType],ssoProviderTypes));
                query.AddWhere(r=>r.tf[DisabledFieldName] == null
                                || r.tf[DisabledFieldName]==false);

                // Rows are read in SortOrder order before being put into the dictionary.
                query.AddOrderBy(r => r.tf["SortOrder"]);

                // A null IsDefault becomes false, so every provider maps to a definite flag.
                var dictionary = await query.Select(r=> new KeyValuePair<string,bool>(r.tf["Name"].GetString(), 
                                                                                      r.tf["IsDefault"].FetchBool()
                                                                                                       .GetValueOrDefault(false)))
                                    .ToDictionaryAsync(kvp=>kvp.Key,
                                                       kvp => kvp.Value,
                                                       StringComparer.Ordinal);
                return dictionary;
            }
        }

    }
}
