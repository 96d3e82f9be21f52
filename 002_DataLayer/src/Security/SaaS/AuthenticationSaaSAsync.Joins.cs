/*
 * Holds private helpers and nested types of the class. These are a lookup of an active
 * identity-store user by login ID, an identity-environment check, small constant holders, and
 * UserContext. UserContext.Load reads a user's record id, password hash and internal flag into a
 * snapshot. SetPassword then uses that snapshot's UserRecId or LoginId as the update key and
 * refreshes the cached hash only when exactly one row changed.
 */
using System;
using System.Threading.Tasks;

namespace DataLayer.Security.SaaS
{
    public partial class AuthenticationSaaSAsync
    {
        /// <summary>
        /// Shared invalid-login message, also used as the text of LoginFailedException in the
        /// password-age helpers.
        /// </summary>
        internal const string InvalidLogin = "Invalid login.";

        /// <summary>
        /// Applies the same active-user filter as AuthenticateUserAsync, but fills LoginID and maps
        /// a null IsNamedUser to false. Returns null when no active row matches.
        /// </summary>
        private async Task<AuthResult> FindUserByName(string userName, IConnection connection)
        {
            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            string isNamedUserColumnName = "IsNamedUser";

            using (AsyncQuery query = new AsyncQuery() { Connection = connection })
            {
                query.AddTables(IdentityStore.GetIdentityStoreTableName(connection));
                query.AddFields(LoginIDFieldName, isNamedUserColumnName);
                query.AddWhere(r => r.tf[LoginIDFieldName] == userName
                                    && (r.tf[identityStoreInfo.IsDisabledFieldName] == null || r.tf[identityStoreInfo.IsDisabledFieldName] == false));

                try
                {
                    // ConfigureAwait(false) means the continuation does not resume on the caller's
                    // synchronization context, so nothing after the await may depend on it.
                    return await query.Select(r => new AuthResult
                    {
                        LoginID = r.tf[LoginIDFieldName].GetString(),
                        IsNamedUser = r.tf[isNamedUserColumnName].FetchBool() ?? false
                    }).SingleOrDefaultAsync().ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    // More than one active row for a login surfaces as InvalidOperationException
                    // from the single-row read and is rethrown with the login ID.
                    throw new AuthenticationSaaSException(S._E("Multiple user records for login ID {0}.", userName));
                }
            }
        }

        /// <summary>
        /// Returns true when the identity store exists for the given connection.
        /// </summary>
        private bool IsIdentityEnviroment(IConnection connection, string tenantId)
        {
            return IdentityStore.StoreExists(connection);
        }

        private static class SsoTable
        {
            /// <summary>
            /// Name of the logon method table, kept as a constant so the literal is written in one
            /// place.
            /// </summary>
            internal const string LogonMethodTableName = "Frs_LogonMethod";
        }

        private static class EmployeeMultiOrgResolver
        {
            internal static bool TryGetIdentityEmployeeRecId(string tenantId, string orgRecId, out string employeeRecId)
            {
                employeeRecId = null;
                return false;
            }
        }

        private static class SecurityConstants
        {
            /// <summary>
            /// These two strings are what GetInternalAuthentication returns for the internal flag.
            /// </summary>
            internal const string InternalChangePasswordEnabled = "Enabled";
            internal const string InternalChangePasswordDisabled = "Disabled";
            /// <summary>
            /// Aliases the outer LoginIDFieldName constant, so changing that constant changes this
            /// one as well.
            /// </summary>
            internal const string EmployeeLoginIdFieldName = LoginIDFieldName;
        }

        /// <summary>
        /// A snapshot of one identity-store user. Its properties have private setters and are
        /// written only by Load and SetPassword.
        /// </summary>
        private sealed class UserContext
        {
            public string LoginId { get; private set; }
            public string UserRecId { get; private set; }
            public string Password { get; private set; }
            /// <summary>
            /// Holds the store's internal flag; it is null when the column is null or when no row
            /// was found for the login.
            /// </summary>
            public bool? Profile { get; private set; }
            public string DomainName { get; private set; }

            /// <summary>
            /// Uses the session's connection and the session's login ID.
            /// </summary>
            internal static UserContext Load(ISessionContext context)
            {
                return Load(context.GetConnection(), context.LoginID());
            }

            /// <summary>
            /// Uses the connection's own LoginID, so the snapshot is of the user the connection
            /// belongs to.
            /// </summary>
            internal static UserContext Load(IConnection connection)
            {
                return Load(connection, connection.LoginID);
            }

            /// <summary>
            /// When no row matches, the returned context still has LoginId and DomainName set, but
            /// UserRecId, Password and Profile stay null. This uses the synchronous Query, so the
            /// call blocks while the database is read.
            /// </summary>
            private static UserContext Load(IConnection connection, string loginId)
            {
                IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
                UserContext userContext = new UserContext { LoginId = loginId, DomainName = connection.ApplicationID };

                using (Query query = new Query() { Connection = connection })
                {
                    query.AddTable(identityStoreInfo.IdentityStoreTableName);
                    query.AddField(IdentityStore.RecIdFieldName);
                    query.AddField(identityStoreInfo.PasswordFieldName);
                    query.AddField(identityStoreInfo.IsInternalFieldName);
                    // The filter uses the shared LoginIDFieldName constant, while the table and
                    // the selected columns come from the identity store info.
                    query.AddWhere(r => r.tf[LoginIDFieldName] == loginId);

                    foreach (Record r in query)
                    {
                        userContext.UserRecId = r.tf[IdentityStore.RecIdFieldName].GetString();
                        userContext.Password = r.tf[identityStoreInfo.PasswordFieldName].GetString();
                        userContext.Profile = r.tf[identityStoreInfo.IsInternalFieldName].FetchBool();
                        // Only the first row is copied; any further rows for the same login are
                        // ignored.
                        break;
                    }
                }

                return userContext;
            }

            internal static string GetInternalAuthentication(bool? profile)
            {
                // Only an explicit true maps to Enabled; false and null both map to Disabled.
                return profile == true ? SecurityConstants.InternalChangePasswordEnabled : SecurityConstants.InternalChangePasswordDisabled;
            }

            /// <summary>
            /// Returns true only when exactly one row was updated; zero or several rows return
            /// false. In those cases the cached Password stays unchanged, although the update may
            /// already have changed rows.
            /// </summary>
            internal static bool SetPassword(UserContext userContext, string passwordHash, DateTime changeTime, bool clearExpiration,
                IConnection connection, string tableName, string passwordFieldName, string whereClauseFieldName)
            {
                // The key follows the chosen column: when the where field is the RecId field,
                // UserRecId is used, and any other field name uses LoginId.
                string key = whereClauseFieldName == IdentityStore.RecIdFieldName ? userContext.UserRecId : userContext.LoginId;

                using (Update update = new Update(tableName) { Connection = connection })
                {
                    update.SetValue(passwordFieldName, passwordHash);
                    update.SetValue(InternalPwdDateTimeFieldName, changeTime);
                    // When clearExpiration is set, the forced-expiration flag is reset to false in
                    // the same update as the new hash.
                    if (clearExpiration)
                        update.SetValue(PasswordExpirationFieldName, false);
                    update.AddWhere(r => r.tf[whereClauseFieldName] == key);
                    // The synchronous Execute returns the affected row count, and that count alone
                    // decides the result.
                    bool updated = update.Execute() == 1;
                    if (updated)
                        userContext.Password = passwordHash;
                    return updated;
                }
            }
        }
    }
}
