/*
 * Covers lookups done while a user logs in. GetBioMetricLoginInformation picks the identity-store
 * or legacy User-table query from StoreExists and reads its first row through matching column
 * names. From that row it builds LoginInformation with password expiry and lock details. The file
 * also has biometric token helpers, external-login linking, concurrent-session limits where zero
 * means no limit, and minimum-password-age helpers. Several biometric methods wrap synchronous
 * AuthenticationSaaS calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DataLayer.EncryptedConfiguration;
using DataLayer.Exceptions;
using static DataLayer.QuerySyntax;
using DataLayer.Security.Password;
using Heat.Authentication.Sso.Contracts;
using HEAT.Legacy.Authentication.Sso;

namespace DataLayer.Security.SaaS
{
    /// <summary>
    /// Provides methods for authenticating a user in ServiceManager system.
    /// </summary>
    public partial class AuthenticationSaaSAsync : IAuthenticationAsync
    {
        /// <summary>
        /// Returns null when no row matches. Only the first row builds the result, and later rows
        /// are read but ignored. A disabled first row ends the call through
        /// ThrowSoapDetailedException.
        /// </summary>
        internal async Task<LoginInformation>
            GetBioMetricLoginInformation(string tenantId, string loginId, bool isExternalLoginSupplied, string ldapConnectionString, string desiredPrimaryEmail, AccountLockingConfiguration accountLockingConfiguration, IConnection connection, string deviceId, string bioMetricToken)
        {
            LoginInformation loginInformation = null;
            string employeeRecId = null;
            bool first = true;
            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            // Both builders return a query that has not run and has no connection; the connection
            // is assigned just below and the query is disposed with this block.
            using (var q = identityStoreInfo.StoreExists ?
               await GetIdentityLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection)
             : await GetLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection))
            {
                q.Connection = connection;

                string disabledField, userRecIdField, userLastExternalLoginIdField, loginIdField,
                    internalPwdDateTimeField, passwordExpirationField, tempPasswdDatetimeField, internalPasswdField, tempInternalPasswdField, primaryEmailField;

                // Each branch names the columns read from the row for the query chosen above. A
                // column renamed or re-aliased in a query builder must be changed here too, or the
                // reads below will not find it.
                if (identityStoreInfo.StoreExists)
                {
                    disabledField = "store.IsDisabled";
                    userRecIdField = "store.RecId";
                    userLastExternalLoginIdField = UserLastExternalLoginIdFieldName;
                    loginIdField = LoginIDFieldName;
                    internalPwdDateTimeField = InternalPwdDateTimeFieldName;
                    passwordExpirationField = PasswordExpirationFieldName;
                    tempPasswdDatetimeField = TempPasswdDatetimeFieldName;
                    internalPasswdField = "Password";
                    tempInternalPasswdField = TempInternalPasswdFieldName;

                    primaryEmailField = PrimaryEmailFieldName;
                }
                else
                {
                    disabledField = "u.Disabled";
                    userRecIdField = UserRecIdFieldName;
                    userLastExternalLoginIdField = UserLastExternalLoginIdFieldName;
                    loginIdField = LoginIDFieldName;
                    internalPwdDateTimeField = InternalPwdDateTimeFieldName;
                    passwordExpirationField = PasswordExpirationFieldName;
                    tempPasswdDatetimeField = TempPasswdDatetimeFieldName;
                    internalPasswdField = InternalPasswdFieldName;
                    tempInternalPasswdField = TempInternalPasswdFieldName;

                    primaryEmailField = PrimaryEmailFieldName;
                }

                // The device id is encrypted with the tenant id before the lookup, so it is
                // compared in its encrypted form. The token is fetched synchronously once, before
                // any rows are read.
                var storedbioMetricToken = AuthenticationSaaS.GetBioMetricTokenForLogin(EncryptionController.Instance.Encrypt(deviceId, tenantId), loginId, connection);

                await foreach (var r in q)
                {
                    // The first flag is cleared after every row, so only the first row fills
                    // loginInformation and duplicates cannot overwrite it.
                    if (first)
                    {
                        // Check if login is not disabled
                        if (r.tf[disabledField].FetchBool() == true)
                        {
                            // User/Agent is disabled.
                            ThrowSoapDetailedException(AuthentificationUserDisabledException.USER_IS_CURRENTLY_DISABLED);
                        }

                        // The employee rec id comes from the store RecId or the User rec id
                        // column, depending on the branch above.
                        employeeRecId = r.tf[userRecIdField].GetString();
                        string lastExternalLoginId = r.tf[userLastExternalLoginIdField].GetString();

                        // last password change, used to check if password expires (PasswordPolicy.MaximumPasswordAge)
                        DateTime internalPasswordDate = DateTime.MaxValue;
                        // internalPasswordDate stays MaxValue, meaning no expiry, when the change
                        // date is null, when expiration was already forced, or when
                        // MaximumPasswordAge is zero or less.
                        if (!r.tf[internalPwdDateTimeField].IsNull())
                        {
                            if (r.tf[passwordExpirationField].FetchBool() != true)
                                // if password expiration was already forced by an administrator, the expiration was set
                                // and the IsPasswordExpired field is to true. There's no need to perform a check here
                            {
                                // read password policy
                                PasswordPolicy pwdPolicy = PasswordPolicy.ReadFromDB(connection);
                                // The password policy is read from the database only on this path,
                                // and only for the first row.
                                if (pwdPolicy.MaximumPasswordAge > 0)
                                {
                                    // Expiry equals the last change plus MaximumPasswordAge days;
                                    // for example, a password changed at noon under a 90-day
                                    // policy expires at noon 90 days later.
                                    internalPasswordDate = (DateTime) r.tf[internalPwdDateTimeField].FetchDateTime();
                                    internalPasswordDate = internalPasswordDate.AddDays(pwdPolicy.MaximumPasswordAge);
                                }
                            }
                        }

                        // last temp password change, used to know if temp password expires
                        DateTime tempPasswordDate = DateTime.MaxValue;
                        // A null temporary-password date leaves tempPasswordDate at MaxValue,
                        // meaning the temporary password never expires here.
                        if (!r.tf[tempPasswdDatetimeField].IsNull())
                        {
                            // A temporary password expires three days after it was set; one set at
                            // 10:00 expires at 10:00 three days later.
                            tempPasswordDate = ((DateTime) r.tf[tempPasswdDatetimeField].FetchDateTime()).AddDays(3);
                        }

                        // Create LoginInformation
                        loginInformation = new LoginInformation(employeeRecId, (string) r.tf[internalPasswdField],
                            (string) r.tf[tempInternalPasswdField], internalPasswordDate, tempPasswordDate,
                            (string) r.tf[loginIdField], storedbioMetricToken);

                        // The primary email is copied only when the caller supplied an email,
                        // because only then is it needed.
                        if (!string.IsNullOrEmpty(desiredPrimaryEmail) && loginInformation != null)
                        {
                            loginInformation.PrimaryEmail = r.tf[primaryEmailField].GetString();
                        }

                        // The lock columns are selected only when locking is enabled, which is why
                        // this block checks the same condition before reading them.
                        if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled)
                        {
                            // An empty or null LockType maps to NotLocked; any other text must be
                            // recognised by Enum.Parse, or it throws ArgumentException.
                            string lockTypeString = r.tf["LockType"].GetString();
                            loginInformation.LockType = string.IsNullOrEmpty(lockTypeString)
                                ? LockType.NotLocked
                                : (LockType) Enum.Parse(typeof(LockType), lockTypeString);
                            loginInformation.LockDate = r.tf["LockDate"].FetchDateTime();
                            // The attempt count is converted with Convert.ToInt32 from whatever
                            // value the column returns.
                            loginInformation.LogonAttemptsCount =
                                Convert.ToInt32(r.tf["LoginAttemptCount"].GetValue());
                        }
                    }

                    first = false;
                }

                return loginInformation;
            }
        }
        /// <summary>
        /// Returns the Brivinor BioMetric Token
        /// </summary>
        /// <param name="deviceId">Identifies the device Id of the mobile used for login</param>
        /// <param name="connection">The connection to administration database.</param>
        /// <returns>System.string.</returns>
        public static async Task<string> GetBioMetricToken(string deviceId, IConnection connection)
        {
           // Task.FromResult evaluates its argument first, so the synchronous lookup runs on the
           // calling thread and an already completed task is returned.
           return await Task.FromResult(AuthenticationSaaS.GetBioMetricToken(deviceId, connection));
           
        }
        
        /// <summary>
        /// Returns the login id registered for the given device id.
        /// </summary>
        /// <param name="deviceId">Identifies the device Id of the mobile used for login</param>
        /// <param name="tenantId">Tenant Id.</param>
        /// <param name="connParams">The connection to administration database.</param>
        /// <returns>System.string. Login id, or null if none was found.</returns>
        public static async Task<string> GetLoginIdWithDeviceId(string deviceId, string tenantId,
            ConnectionParams connParams)
        {
            // Opens its own connection from the parameters and disposes both the connection and
            // the query before returning.
            using (var connection = await Connection.CreateAsync(connParams))
            using (var query = new AsyncQuery() { Connection = connection })
            {
                query.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
                query.AddField("LoginID");
                // The filter compares the biometric token column with the value passed as
                // deviceId.
                query.AddWhere(r => r.tf["BrivinorBioMetricToken"] == deviceId);
                await foreach (var r in query)
                {
                    // Rows with a null LoginID are skipped, the first non-null one is returned,
                    // and null is returned when none is found.
                    if (!r.tf["LoginID"].IsNull())
                    {
                        return r.tf["LoginID"].GetString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the Brivinor BioMetricToken(Device ID) 
        /// </summary>
        /// <param name="deviceId">Identifies the device Id of the mobile used for login</param>
        /// <param name="connection">The connection to administration database.</param>
        public static async Task RevokeBioMetricToken( string deviceId, IConnection connection)
        {
            // Task.Run moves the synchronous revoke onto a thread-pool thread, and the caller's
            // connection is used from that thread.
            await Task.Run(() => AuthenticationSaaS.RevokeBioMetricToken(deviceId, connection));
        }
        
        
        /// <summary>
        /// Builds, without running, a join of the User table and the identity store on login ID,
        /// limited to active store rows. The caller must set Connection and dispose the returned
        /// query.
        /// </summary>
        private static async Task<AsyncQuery> GetLoginListQuery(string loginId, bool isExternalLogin, string primaryEmail,
            AccountLockingConfiguration accountLockingConfiguration, IdentityStoreInfo identityStoreInfo,
            IConnection connection)
        {
            AsyncQuery query = new AsyncQuery();
            string tableName = "User";
            query.AddTable(tableName);
            query.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
            query.AddField("disabled", tableName);
            query.AddField(InternalPasswdFieldName, tableName);
            query.AddField(PrimaryEmailFieldName, tableName);
            query.AddField(PasswordExpirationFieldName, tableName);
            query.AddField(TempInternalPasswdFieldName, tableName);
            query.AddField(TempPasswdDatetimeFieldName, tableName);
            query.AddField(InternalPwdDateTimeFieldName, tableName);
            query.AddField(UserRecIdFieldName, tableName);
            query.AddField(LoginIDFieldName, tableName);
            query.AddField(UserLastExternalLoginIdFieldName, tableName);
            // The join condition is written as a where clause that pairs user and store rows with
            // equal login IDs.
            query.AddWhere(r => r.tf[tableName + "." + LoginIDFieldName] == r.tf[IdentityStore.GetIdentityStoreTableName(connection) + "." + LoginIDFieldName]);
            // Only store rows whose StoreIsActive flag is true take part.
            query.AddWhere(r => r.tf[IdentityStore.GetIdentityStoreTableName(connection) + ".StoreIsActive"] == true);
            // The lock fields are added only when locking is enabled; the reader in
            // GetBioMetricLoginInformation checks the same flag before reading them.
            if (accountLockingConfiguration is {Enabled: true})
            {
                query.AddField("LockType", tableName);
                query.AddField("LockDate", tableName);
                query.AddField("LoginAttemptCount", tableName);
            }

            // Use login id if it is supplied. Otherwise, try other options.
            // If we perform the login with an external login we do not allow any other option than
            // use the external id as the login id. But is very important having this parameter because we will only
            // look to the loginid field in the db for password validation.
            if (!string.IsNullOrEmpty(loginId))
            {
                // A supplied login ID is the only filter used; the external and email branches
                // apply only when it is empty.
                query.AddWhere(r => r.tf[IdentityStore.GetIdentityStoreTableName(connection) + "." + LoginIDFieldName] == loginId);
            }
            else
            {
                if (isExternalLogin)
                {
                    query.AddWhere(r => r.tf[identityStoreInfo.IdentityStoreTableName + "." + UserLastExternalLoginIdFieldName] == loginId);
                }
                else if (!string.IsNullOrEmpty(primaryEmail))
                {
                    // The email match here is exact, while GetLoginIDFromEmailId upper-cases both
                    // sides. If the login ID and email are both empty and the login is not
                    // external, no user filter is added.
                    query.AddWhere(r => r.tf[identityStoreInfo.IdentityStoreTableName + "." + PrimaryEmailFieldName] == primaryEmail);
                }
            }

            return query;
        }
        /// <summary>
        /// Has the same shape as GetLoginListQuery, but reads the identity store alone under the
        /// alias store, with no join and no StoreIsActive filter.
        /// </summary>
        private static async Task<AsyncQuery> GetIdentityLoginListQuery(string loginId,
            bool isExternalLogin,
            string primaryEmail,
            AccountLockingConfiguration accountLockingConfiguration,
            IdentityStoreInfo identityStoreInfo,
            IConnection connection)
        {
            AsyncQuery query = new AsyncQuery();
            // The alias store is what the field names in GetBioMetricLoginInformation's identity
            // branch are qualified with.
            query.AddTable(IdentityStore.GetIdentityStoreTableName(connection), "store");
            query.AddField("IsDisabled", "store");
            query.AddField(InternalPasswdFieldName, "store");
            query.AddField(TempInternalPasswdFieldName, "store");
            query.AddField(TempPasswdDatetimeFieldName, "store");
            query.AddField(PasswordExpirationFieldName, "store");
            query.AddField(InternalPwdDateTimeFieldName, "store");
            query.AddField(PrimaryEmailFieldName, "store");
            query.AddField(LoginIDFieldName, "store");
            query.AddField(UserLastExternalLoginIdFieldName, "store");
            // RecId is selected so the reader can take store.RecId as the employee rec id.
            query.AddField("RecId", "store");
            if (accountLockingConfiguration is {Enabled: true })
            {
                query.AddField("LockType", "store");
                query.AddField("LockDate", "store");
                query.AddField("LoginAttemptCount", "store");
            }

            // Use login id if it is supplied. Otherwise, try other options.
            // If we perform the login with an external login we do not allow any other option than
            // use the external id as the login id. But is very important having this parameter because we will only
            // look to the loginid field in the db for password validation.
            if (!string.IsNullOrEmpty(loginId))
            {
                // A supplied login ID is the only filter used; the other branches apply only when
                // it is empty.
                query.AddWhere(r => r.tf["store." + LoginIDFieldName] == loginId);
            }
            else
            {
                if (isExternalLogin)
                {
                    query.AddWhere(r => r.tf["store." + UserLastExternalLoginIdFieldName] == loginId);
                }
                else if (!string.IsNullOrEmpty(primaryEmail))
                {
                    // The email match is exact here as well.
                    query.AddWhere(r => r.tf["store." + PrimaryEmailFieldName] == primaryEmail);
                }
            }

            return query;
        }

        /// <summary>
        /// Looks up the provider RecID by name, inserts the link inside a transaction on the same
        /// connection, and returns an SsoLogin built from the inputs. Unlike AddExternalLoginAsync,
        /// it does not filter out disabled providers, set the audit columns or catch database
        /// errors.
        /// </summary>
        private async Task<SsoLogin> AddExternalLogin(string employeeRecId, string providerName,
            string externalLoginId, IConnection connection, ISessionContext context)
        {
            // Query
            using (AsyncQuery query = new AsyncQuery())
            {
                query.Connection = connection;
                string receivedIdentityDataProviderTableName = "Frs_AuthenticationProvider";

                query.AddTable(receivedIdentityDataProviderTableName);
                query.AddField("RecID", receivedIdentityDataProviderTableName);
                // With duplicate provider names, the loop below keeps the first row returned.
                query.AddWhere(r => r.tf["Name"] == providerName);

                string identityDataProviderExternalID = null;
                await foreach (var r in query)
                {
                    identityDataProviderExternalID = r.tf["RecID"].GetString();
                    break;
                }

                Insert insert;
                // Insert identities
                ITransaction transaction = connection.StartTransaction();

                // The transaction is started just before the insert and committed after it, so an
                // exception from the insert leaves the method before Commit.
                insert = new Insert();
                insert.Connection = connection;
                insert.SetTable("Frs_ExternalLogin");
                insert.SetValue("RecId", ODB.NewGuid(connection.ApplicationID));
                insert.SetValue("OwnerId", employeeRecId);
                insert.SetValue("AuthProvider_RecID", identityDataProviderExternalID);
                insert.SetValue("AuthProvider_Category", receivedIdentityDataProviderTableName);
                insert.SetValue("Login", externalLoginId);
                await insert.ExecuteAsync();

                transaction.Commit();

                // ImplementationClass and DisplayName both take the provider name, RecId holds the
                // provider record id, and UserLinkID holds the employee rec id.
                SsoLogin ssoLogin = new SsoLogin
                {
                    ImplementationClass = providerName,
                    RecId = identityDataProviderExternalID,
                    DisplayName = providerName,
                    ExternalLoginId = externalLoginId,
                    UserLinkID = employeeRecId,
                };

                return ssoLogin;
            }
        }

        /// <summary>
        /// Always throws, so callers use it to stop processing at once, as the disabled-user check
        /// does.
        /// </summary>
        private void ThrowSoapDetailedException(string message)
        {
            throw new SoapException(message);
        }
        /// <summary>
        /// Throws Soap exception.
        /// </summary>
        /// <param name="message">Soap exception message.</param>
        /// <param name="typeName">Type name.</param>
        private void ThrowSoapTypedDetailedException(string message, string typeName)
        {
            throw new SoapException(message);
        }

        /// <summary>
        /// The checks run in this order: internal login IDs always pass, users with no live session
        /// pass, and a configuration whose limits are all zero or less imposes no limit. A count
        /// below every limit then passes, and otherwise the user type's own limit decides. For
        /// example, with limits named 2, privileged 5 and non-privileged 3 and two live sessions,
        /// the all-limits test fails because 2 is not below 2. A named user is then refused, while
        /// a non-privileged user passes because 2 is below 3.
        /// </summary>
        public async Task<bool> IsFurtherConcurrentSessionPossible(string LoginId, IConnection conn, bool? isUserNamed, bool? isUserPrivileged)
        {
            bool isFurtherSessionPossible = true;
            if (SecurityAdministration.IsInternalLoginId(LoginId))
            {
                return isFurtherSessionPossible; // always true
            }

            int countUserActiveSessions = await CountUserActiveSessions(conn, LoginId);
            if (countUserActiveSessions == 0)
            {
                return isFurtherSessionPossible; // always true
            }

            ConcurrentSessionConfiguration defaultConfiguration =
                ConcurrentSessionController.ReadConcurrentSessionConfigurationFromDb(conn);
            // Having all three limits at zero or below is treated as having no limit at all.
            if ((defaultConfiguration.ConcSessionNamedUser <= 0) &&
                (defaultConfiguration.ConcSessionPrivilegedUser <= 0) &&
                (defaultConfiguration.ConcSessionNonPrivilegedUser <= 0)
            )
            {
                return isFurtherSessionPossible; // always true
            }

            // This shortcut fails whenever any limit is zero, so the per-type checks below then
            // apply, where zero means unlimited.
            if (countUserActiveSessions < defaultConfiguration.ConcSessionNamedUser
                && countUserActiveSessions < defaultConfiguration.ConcSessionNonPrivilegedUser
                && countUserActiveSessions < defaultConfiguration.ConcSessionPrivilegedUser)
            {
                return isFurtherSessionPossible;
            }

            // Named status is checked before privilege, so a named user who is also privileged is
            // judged only against the named-user limit.
            if (IsNamedUser(conn, LoginId, isUserNamed))
            {
                // Check if any concurrent session is still available for user.
                if (defaultConfiguration.ConcSessionNamedUser == 0 ||
                    countUserActiveSessions < defaultConfiguration.ConcSessionNamedUser)
                {
                    return isFurtherSessionPossible;
                }
            }
            else if (IsPrivilegedUser(conn, LoginId, isUserPrivileged))
            {
                // Check if any concurrent session is still available for user.
                if (defaultConfiguration.ConcSessionPrivilegedUser == 0 ||
                    countUserActiveSessions < defaultConfiguration.ConcSessionPrivilegedUser)
                {
                    return isFurtherSessionPossible;
                }
            }
            else
            {
                // Check if any concurrent session is still available for user. 
                if (defaultConfiguration.ConcSessionNonPrivilegedUser == 0 ||
                    countUserActiveSessions < defaultConfiguration.ConcSessionNonPrivilegedUser)
                {
                    return isFurtherSessionPossible;
                }
            }

            isFurtherSessionPossible = false;

            return isFurtherSessionPossible;
        }

        /// <summary>
        /// Counts the Concurrent Sessions for a user by Login id.
        /// </summary>
        /// <param name="conn">Db connection.</param>
        /// <param name="LoginId">>Login id used in Count query.</param>
        /// <returns>Number of concurrent sessions found for the Login Id</returns>
        async Task<int> CountUserActiveSessions(IConnection conn, string LoginId)
        {
            // Counts session rows for the login whose Expiration, stored as DateTime ticks, is
            // later than the current UTC time. The NOLOCK hint reads without taking shared locks,
            // so the count can include uncommitted rows.
            try
            {
                using (AsyncQuery query = new AsyncQuery() { Connection = conn })
                {
                    query.AddTable("Bradalin_ops_session_secondary_key WITH(NOLOCK)");
                    query.AddField("Count", r => SQLFunctions.Count(r));
                    query.AddWhere(r => r.tf["LoginId"] == LoginId);
                    query.AddWhere(r => r.tf["Expiration"] > DateTime.UtcNow.Ticks);
                    // The count may come back as any integral type; converting it through
                    // IConvertible to Int64 and then to int accepts all of them.
                    return await query.First(r => (int)((IConvertible)r.tf[0].GetValue()).ToInt64(null));
                }
            }
            catch (Exception error)
            {
                throw error;
            }
        }
        
        /// <summary>
        /// A supplied flag is used without a query. Otherwise the first store row for the login
        /// decides, and a missing row or a null column counts as not named, because FirstOrDefault
        /// yields false.
        /// </summary>
        private bool IsNamedUser(IConnection connection, string LoginId, bool? isUserNamed)
        {
            if (isUserNamed != null)
            {
                return (bool) isUserNamed;
            }
            else
            {
               
                using (Query query = new Query(null) { Connection = connection })
                {
                    query.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
                    query.AddField("IsNamedUser");
                    query.AddWhere(r => r.tf["LoginId"] == LoginId);

                    return query.Select(r => !r.tf["IsNamedUser"].IsNull() && r.tf["IsNamedUser"].FetchBool().Value).FirstOrDefault() ;
                }
               
            }
        }

       
        /// <summary>
        /// A supplied flag is used as given; otherwise a user counts as privileged when allowed to
        /// run the admin tool.
        /// </summary>
        private bool IsPrivilegedUser(IConnection conn, string LoginId, bool? isUserPrivileged)
        {
            if (isUserPrivileged != null)
            {
                return (bool) isUserPrivileged;
            }
            else
            {
                return Authorization.CanRunAdminTool(LoginId, conn);
            }
        }

        #region Service Minder

        /// <summary>
        /// The policy is read from the database on every call; nothing is cached.
        /// </summary>
        private int GetMinimumPasswordAge(IConnection connection)
        {
            PasswordPolicy policy = PasswordPolicy.ReadFromDB(connection);
            return policy.MinimumPasswordAge;
        }

        /// <summary>
        /// Checks the for minimum password age condition.
        /// </summary>
        /// <param name="loginID">The login identifier.</param>
        /// <param name="cp">The cp.</param>
        /// <returns></returns>
        /// <exception cref="DataLayer.Exceptions.LoginFailedException"></exception>
        public async Task<bool> CheckForMinimumPasswordAgeCondition(string loginID, DataLayer.ConnectionParams cp, string emailID="")
        {
            // Returns true at once when the minimum age is zero. An email, when given, is resolved
            // to a login ID first, and the passed login ID is kept if no user has that email. The
            // overload that takes the age value does the actual check.
            bool result = true;

            using (IConnection connection = await Connection.CreateAsync(cp))
            {
                // Is "Minimum Password Age" == 0?
                int minimumPasswordAge = GetMinimumPasswordAge(connection);
                if (minimumPasswordAge == 0) return result;
                //If Email is sent as Login Id, get login id from email id
                if (!string.IsNullOrEmpty(emailID))
                {
                    var loginIdObtained = await GetLoginIDFromEmailId(emailID, connection);
                    loginID = loginIdObtained ?? loginID;
                }

                return await CheckForMinimumPasswordAgeCondition(loginID, minimumPasswordAge, connection);
            }
        }

        /// <summary>
        /// Gets login id from email id.
        /// </summary>
        /// <param name="emailID">The email identifier.</param>
        /// <param name="connection">The connection.</param>
        /// <returns></returns>
        private async Task<string> GetLoginIDFromEmailId(string emailID, IConnection connection)
        {
            // The empty starting value is replaced by the query result, which is null when no row
            // matches.
            string loginID = "";
            using (var queryIdentityStoreTable = new AsyncQuery())
            {
                queryIdentityStoreTable.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
                queryIdentityStoreTable.AddField(LoginIDFieldName);
                // Both the stored email and the input are upper-cased, which makes the match
                // case-insensitive; ToUpper uses the current culture for the input.
                string upperEmailID = emailID.ToUpper();
                queryIdentityStoreTable.AddWhere(
                    r => r.tf[IdentityStore.GetIdentityStoreTableName(connection) + "." + PrimaryEmailFieldName].ToUpperCase() == upperEmailID);
                queryIdentityStoreTable.Connection = connection;
                // Reading t.Result rethrows any query failure wrapped in AggregateException; when
                // several users share the email, the first row returned wins.
                loginID = await queryIdentityStoreTable.ExecuteQueryAsync(r => r.tf[LoginIDFieldName].FetchString()
                    ).ContinueWith(
                    (t) =>
                    {
                        if (t.Result.Count >= 1)
                        {
                            return t.Result[0];
                        }

                        return null;
                    });
            }

            return loginID;
        }

        /// <summary>
        /// Gets the last password change date.
        /// </summary>
        /// <param name="loginID">The login identifier.</param>
        /// <param name="connection">The connection.</param>
        /// <returns></returns>
        /// <exception cref="DataLayer.Exceptions.LoginFailedException"></exception>
        private async Task<DateTime?> GetLastPasswordChangeDate(string loginID, IConnection connection)
        {
            // Returns the stored password change date for the login, or null when no row matches
            // or the value is null. Any failure is rethrown as LoginFailedException with the
            // generic invalid-login message.
            string storageTable = IdentityStore.GetIdentityStoreTableName(connection);

            using (var query = new AsyncQuery())
            {
                query.AddTable(storageTable);
                query.AddField(InternalPwdDateTimeFieldName);
                query.AddWhere(r => r.tf[LoginIDFieldName] == loginID);
                query.Connection = connection;
                try
                {
                    DateTime? lastChangeDate = await query.ExecuteQueryAsync(r => r.tf[InternalPwdDateTimeFieldName].FetchDateTime()
                    ).ContinueWith((t) =>
                    {
                        // With several rows for the login, the first row returned supplies the
                        // date.
                        if (t.Result.Count >= 1)
                        {
                            return t.Result[0];
                        }

                        return null;
                    });
                    return lastChangeDate;
                }
                catch (Exception ex)
                {
                    throw new LoginFailedException(AuthenticationSaaSAsync.InvalidLogin, ex);
                }
            }
        }

        /// <summary>
        /// Gets the internal password date time.
        /// </summary>
        /// <param name="loginID">The login identifier.</param>
        /// <param name="connection">The connection.</param>
        /// <returns></returns>
        /// <exception cref="DataLayer.Exceptions.LoginFailedException"></exception>
        private async Task<DateTime?> GetInternalPwdDateTime(string loginID, IConnection connection)
        {
                 // Runs the same query as GetLastPasswordChangeDate and returns the same value,
                 // with the same null and error handling.
                 string storageTable = IdentityStore.GetIdentityStoreTableName(connection);

            using (var query = new AsyncQuery())
            {
                query.AddTable(storageTable);
                query.AddField(InternalPwdDateTimeFieldName);
                query.AddWhere(r => r.tf[LoginIDFieldName] == loginID);
                query.Connection = connection;
                try
                {
                    DateTime? lastChangeDate = await query.ExecuteQueryAsync(r => r.tf[InternalPwdDateTimeFieldName].FetchDateTime()
                    ).ContinueWith((t) =>
                    {
                        if (t.Result.Count >= 1)
                        {
                            return t.Result[0];
                        }

                        return null;
                    });
                    return lastChangeDate;
                }
                catch (Exception ex)
                {
                    throw new LoginFailedException(AuthenticationSaaSAsync.InvalidLogin, ex);
                }
            }
        } 
        #endregion
    }
}
