/*
 * Checks a user's credentials against stored login records and returns an AuthResult. It supports
 * a password, a biometric device token, or the user's external sign-on logins, and also changes
 * passwords and reports which identity providers are enabled for a tenant. Public entry points
 * open or receive a connection and call GetLoginInformation, which reads the user's rows from
 * either an identity-store table or the employee table. The resulting LoginInformation is passed
 * to handler methods that check internal passwords or collect external logins. SoapException is
 * rethrown unchanged through every catch block, while other exceptions are held back and raised
 * only when no handler produced a result.
 */
using HEAT.Legacy.Authentication.Sso;
using DataLayer;
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using DataLayer.Exceptions;
using ServiceManager.Logging;
using DataLayer.Security.Password;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DataLayer.Security.SaaS
{
    public partial class AuthenticationSaaSAsync : IAuthenticationAsync
    {
        /// <summary>
        /// Column names read from the login query rows; most are shared by both the identity-store
        /// and employee layouts chosen in GetLoginInformation.
        /// </summary>
        private const string LoginIDFieldName = "LoginID";
        private const string PrimaryEmailFieldName = "PrimaryEmail";
        private const string IsInternalFieldName = "IsInternalAuth";
        private const string InternalPasswdFieldName = "InternalAuthPasswd";
        private const string InternalPwdDateTimeFieldName = "InternalPwdDateTime";
        private const string TempInternalPasswdFieldName = "TempInternalAuthPassword";
        private const string TempPasswdDatetimeFieldName = "TempPwdDatetime";
        private const string IsExternalFieldName = "IsExternalAuth";
        /// <summary>
        /// Older single external login column; GetLoginInformation turns it into an ExplicitLDAP
        /// login only on the first row and only when an LDAP connection string is supplied.
        /// </summary>
        private const string ExternalLoginIDOldFieldName = "ExternalAuthLoginID";
        private const string DisabledFieldName = "Disabled";
        private const string PasswordExpirationFieldName = "PasswordExpiration";
        private const string UserRecIdFieldName = "EmployeeRecId";
        private const string UserLastExternalLoginIdFieldName = "LastExternalLoginId";
        private const string ExternalLoginFieldName = "ExternalLogin";
        private const string ExternalLoginIdName = "ExternalLoginId";
        private const string ExternalServerNameFieldName = "ExternalServerName";
        /// <summary>
        /// Column holding the provider type text, parsed by
        /// ExternalAuthenticationTypeUtils.ParseProviderType for each external login row.
        /// </summary>
        private const string AuthenticationProviderType = "ProviderType";

        /// <summary>
        /// Runs both the internal and external handlers against one LoginInformation and picks a
        /// result; returns null when the user is not found, or when no handler returned a result
        /// and none threw.
        /// </summary>
        public async Task<AuthResult> AuthenticateUser(string userName, string password, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData, ISessionContext context)
        {
            using (IConnection connection = await Connection.CreateAsync(connParams))
            {
                // The ldap connection string is passed as null here, so the ExternalAuthLoginID
                // fallback in GetLoginInformation adds nothing; a disabled user causes the
                // user-disabled error to be raised before any handler runs.
                LoginInformation loginInformation = await GetLoginInformation(userName, false, null, null, accountLockingTenantData.Configuration, connection).ConfigureAwait(false);
                if (loginInformation == null)
                    return null;

                AuthenticateHandler[] authenticateHandlers;
                // Both handlers run in either order; the order only decides which result sits
                // first in authResults, and therefore which one is returned when no result is free
                // of locks.
                if (useExternalAuthFirst)
                {
                    authenticateHandlers = new AuthenticateHandler[]
                    {
                        AuthenticateExternal,
                        AuthenticateInternal
                    };
                }
                else
                {
                    authenticateHandlers = new AuthenticateHandler[]
                    {
                        AuthenticateInternal,
                        AuthenticateExternal
                    };
                }
                // Only the first non-SOAP exception is kept; later ones from the other handler are
                // dropped.
                Exception firstException = null;

                List<AuthResult> authResults = new List<AuthResult>();
                foreach (AuthenticateHandler handler in authenticateHandlers)
                {
                    try
                    {
                        // Handlers are synchronous delegates sharing one signature, so both can be
                        // called through the same loop.
                        AuthResult authRes = handler(
                            userName,
                            password,
                            connParams,
                            loginInformation,
                            inplaceLdapAuth,
                            accountLockingTenantData,
                            context);

                        if (authRes != null)
                        {
                            authResults.Add(authRes);
                        }
                    }
                    catch (SoapException)
                    {
                        // SOAP errors such as expired password messages stop the loop at once and
                        // reach the caller unchanged, skipping the remaining handler.
                        throw;
                    }
                    catch (Exception exc)
                    {
                        if (firstException == null)
                            firstException = exc;
                    }
                }

                // A result whose RequiredLockType is NoLock wins; otherwise the first collected
                // result is returned, e.g. external-first with both results locked returns the
                // external one.
                foreach (AuthResult authResult in authResults)
                {
                    if (authResult.RequiredLockType == LockType.NoLock)
                        return authResult;
                }
                if (authResults.Count > 0)
                    return authResults[0];

                // A stored exception surfaces only when no handler produced a result, so one
                // handler's success hides the other's failure.
                if (firstException != null)
                    throw firstException;
            }
            return null;
        }

        //no need of sync in devicetoken for saas
        public async Task<AuthResult> AuthenticateBioMetricUser(string tenantId, string deviceId, string userName, string bioMetricToken, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData, ISessionContext context)
        {
            // Single-handler variant for device biometric sign-in; the connection is disposed when
            // the block exits, including on throw.
            using (Connection connection = await Connection.CreateAsync(connParams).ConfigureAwait(false))
            {

                // User lookup keyed also by tenant, device id and token; a null result means no
                // match and the method returns null without checking the token.
                LoginInformation loginInformation = await GetBioMetricLoginInformation(tenantId, userName, false, null, null, accountLockingTenantData.Configuration, connection, deviceId, bioMetricToken).ConfigureAwait(false);

                if (loginInformation == null)
                    return null;
                // With one handler, firstException is either null or the one exception caught
                // below.
                Exception firstException = null;
                try
                {
                    AuthResult authRes = await AuthenticateInternalBioMetric(
                        tenantId,
                        deviceId,
                        userName,
                        bioMetricToken,
                        loginInformation,
                        connection,
                        inplaceLdapAuth,
                        accountLockingTenantData,
                        context).ConfigureAwait(false);

                    // Only an unlocked result is returned; a null result or one that requires a
                    // lock falls through to the final null.
                    if (authRes != null && authRes.RequiredLockType == LockType.NoLock)
                    {
                        return authRes;
                    }
                }
                catch (SoapException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    if (firstException == null)
                        firstException = exc;
                }
                if (firstException != null)
                    throw firstException;

            }
            return null;
        }


        /// <summary>
        /// Delegates to GetLoginIdWithDeviceId to map a device id within a tenant to its login id.
        /// </summary>
        public async Task<string> GetLoginId(string deviceId, string tenantId, ConnectionParams connParams)
        {
            return await GetLoginIdWithDeviceId(deviceId,tenantId, connParams);
        }

        /// <summary>
        /// Kept for the interface; it always returns null without touching the database.
        /// </summary>
        [Obsolete("Authentication via ExternalAuthLoginID is not supported any more.")]
        public async Task<AuthResult> AuthenticateDomainUser(
            string userName,
            TenantSecondaryKeyParams secondaryKeyParams,
            ConnectionParams connParams,
            ISessionContext context)
        {
            return null;
        }

        /// <summary>
        /// Opens a connection for this call only and disposes it after the connection-based
        /// overload has finished.
        /// </summary>
        public async Task<AuthResult> FindUserByName(string userName, ConnectionParams connParams, ISessionContext context)
        {
            using (IConnection connection = await Connection.CreateAsync(connParams).ConfigureAwait(false))
            {
                return await FindUserByName(userName, connection).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the user's external logins for one provider type; an unknown user gives an empty
        /// array. Account-locking configuration is passed as null, so lock fields are not read.
        /// </summary>
        public async Task<SsoLogin[]> GetUserExternalLogins(string userName, ExternalAuthenticationType providerType, IConnection connection)
        {
            LoginInformation loginInformation = await GetLoginInformation(userName, false, null, null, null, connection).ConfigureAwait(false);
            if (loginInformation == null)
                return new SsoLogin[0];

            // Stored order is kept, so the user's last-used external login comes first when it
            // matches the provider type.
            return loginInformation.ExternalLogins
                .Where(l => l.ProviderType == providerType)
                .Select(l => l.AuthInfo)
                .ToArray();
        }

        /// <summary>
        /// Looks the user up by external login id and returns their login id with the matching
        /// SsoLogin, or a pair of nulls when nothing matches or can be linked.
        /// </summary>
        public async Task<KeyValuePair<string, SsoLogin>> GetSaaSAndExternalLogin(string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName, IConnection connection, ISessionContext context)
        {
            // Passing the email here matters: GetLoginInformation fills PrimaryEmail only when a
            // desired email is supplied, and the check below compares against it.
            LoginInformation loginInformation = await GetLoginInformation(externalLoginId, true, null, emailForExistingProfile, null, connection).ConfigureAwait(false);
            SsoLogin login = null;
            if (loginInformation != null)
            {
                // Login ids are compared ignoring case, so "User1" matches "user1"; the first
                // match ends the search.
                foreach (var storedLogin in loginInformation.ExternalLogins)
                    if (string.Compare(storedLogin.AuthInfo.LoginId, externalLoginId, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        login = storedLogin.AuthInfo;
                        break;
                    }
                // A new external login is linked only if none matched, both email and provider
                // name are given, the user has external sign-on enabled and the primary email
                // matches ignoring case.
                if (((null == login) && (!string.IsNullOrEmpty(emailForExistingProfile))
                    && (!string.IsNullOrEmpty(providerName))) && (loginInformation.ExternalAuthenticationEnabled &&
                    (emailForExistingProfile.Equals(loginInformation.PrimaryEmail, StringComparison.OrdinalIgnoreCase))))
                {
                    login = await AddExternalLogin(
                        loginInformation.EmployeeRecId,
                        providerName,
                        externalLoginId,
                        connection,
                        context).ConfigureAwait(false);
                }
            }

            if (login != null)
            {
                return new KeyValuePair<string, SsoLogin>(loginInformation.LoginId, login);
            }
            return new KeyValuePair<string, SsoLogin>(null, null);
        }

        /// <summary>
        /// Uses the connection's ApplicationID as the tenant id and the non-MSP lookup.
        /// </summary>
        public async Task<Dictionary<string, bool>> GetIdentityInitiatedProviderNames(IConnection connection)
        {
            return await GetIdentityInitiatedProviderNames(connection, connection.ApplicationID);
        }

        //This method is consumed by past-contracts like v19.3 in Common area used for getting federation information 
        //for tenant to guard against failure in contract update operation
        public async Task<Dictionary<string, bool>> GetIdentityInitiatedProviderNames(IConnection connection, string tenantId, bool isMSP = false)
        {
            // Maps provider name to a disabled flag; a provider counts as disabled only if every
            // row for it is disabled, e.g. rows (A, disabled) and (A, enabled) give A = false.
            Dictionary<string, bool> result = new Dictionary<string, bool>();
            string[] orgRecIdTable;
            // MSP callers skip the organization lookup and query with one fixed organization id.
            if (!isMSP)
            {
                orgRecIdTable = await GetOrganizationRecId(connection, tenantId).ConfigureAwait(false);
            }
            else
            {
                orgRecIdTable = new string[] { "MSP" };
            }

            // A null or empty organization list yields an empty dictionary.
            if (orgRecIdTable is not null && orgRecIdTable.Length > 0)
            {
                foreach (string orgRecId in orgRecIdTable)
                {
                    AsyncQuery query = new AsyncQuery();
                    query.AddTable(new QuerySyntax.Table(SsoTable.LogonMethodTableName, "lm"));
                    query.Connection = connection;
                    // When the resolver maps this tenant and organization to an identity employee
                    // record, logon methods are filtered by that record directly; otherwise they
                    // are reached through Employee and OrgInfo joins filtered by organization.
                    bool isMultiOrganizationSsoMap = EmployeeMultiOrgResolver.TryGetIdentityEmployeeRecId(tenantId, orgRecId, out string userRecId);

                    if (isMultiOrganizationSsoMap)
                    {
                        query.AddWhere(r => r.tf["lm.EmployeeRecId"] == userRecId);
                    }
                    else
                    {
                        query.AddJoin("lm", new QuerySyntax.Table("Employee", "e"), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["e.RecID"] == r.tf["lm.EmployeeRecId"]);

                        query.AddJoin("e", new QuerySyntax.Table("OrgInfo", "o"), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["o.RecId"] == r.tf["e.EmployeeRecId"]);

                        query.AddWhere(r => r.tf["o.OrgRecId"] == orgRecId);
                    }
                    // Duplicates are kept so that every logon-method row takes part in the
                    // enabled/disabled merge below.
                    query.Distinct = false;
                    query.AddField("lm.ProviderName", "ProviderName");
                    query.AddField("lm.IsDisabled", "Disabled");
                    IAsyncEnumerator<Record> rs = query.GetAsyncEnumerator();
                    try
                    {
                        while (await rs.MoveNextAsync().ConfigureAwait(false))
                        {
                            Record r = rs.Current;
                            string prov = r.tf["ProviderName"].GetString();
                            // A null Disabled value is treated as enabled.
                            bool disableRecord = r.tf["Disabled"].FetchBool() ?? false;

                            // The first row for a provider sets its flag; later rows can only
                            // clear it to false, never set it back to true.
                            if (!result.ContainsKey(prov))
                                result.Add(prov, disableRecord);
                            else
                            {
                                // update if the current row disabled is false. So that when an user is at least one time enable the IdentityInitiated are enabled.
                                if (!disableRecord)
                                    result[prov] = false;
                            }
                        }
                    }
                    finally
                    {
                        // The enumerator is disposed even if reading a row throws.
                        if (rs != null)
                            await rs.DisposeAsync().ConfigureAwait(false);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the organization ids whose sign-on settings apply to the tenant: from the user's
        /// domain in an identity environment, otherwise from the SAML domain table; returns null
        /// when the SAML lookup finds none.
        /// </summary>
        private async Task<string[]> GetOrganizationRecId(IConnection connection, string tenantId)
        {
           
            bool IdentityEnviroment = IsIdentityEnviroment(connection, tenantId);

            if (IdentityEnviroment)
            {
                UserContext uc = UserContext.Load(connection);
                // Splitting into at most two parts keeps everything after the first dot, e.g.
                // "a.b.c" gives domain "b.c".
                string[] domainSplit = uc.DomainName.Split(new char[] { '.' }, 2);
                string domain = domainSplit[1];
                AsyncQuery srq = new AsyncQuery() { Connection = connection };
                srq.AddTable("IdentityDomainDetails");
                srq.AddWhere(r => r.tf["Domain"] == domain);
                srq.AddField("OrgRecId");
                // Only the first matching OrgRecId is used and is wrapped in a one-element array.
                return new string[] { await srq.FirstOrDefault(r => r.tf["OrgRecId"].GetString()).ConfigureAwait(false) };
            }
            else
            {
                AsyncQuery srq = new AsyncQuery() { Connection = connection };
                srq.AddTable("SamlDomainDetails");
                srq.AddWhere(r => r.tf["Domain"] == "tenant.example");
                srq.AddField("OrgRecId");

                // The SAML branch returns every matching OrgRecId, so callers run one provider
                // query per organization.
                string[] orgRecIds = await srq.Select(r => r.tf["OrgRecId"].GetString()).ToArrayAsync().ConfigureAwait(false);
                if (orgRecIds.Length > 0)
                {
                    return orgRecIds;
                }
            }
            return null;
        }

        /// <summary>
        /// This method will authenticate the internal users with their password or temporary password.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="connParams"></param>
        /// <param name="loginInformation"></param>
        /// <param name="inplaceLdapAuth"></param>
        /// <param name="accountLockingTenantData"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        private AuthResult AuthenticateInternal(
            string userName,
            string password,
            ConnectionParams connParams,
            LoginInformation loginInformation,
            bool inplaceLdapAuth,
            IAccountLockingTenantData accountLockingTenantData,
            ISessionContext context)
        {
            // Users without internal authentication get null, leaving the decision to the external
            // handler.
            if (loginInformation.TryInternalAuth)
            {
                // An empty password with no external logins gives no result rather than an error;
                // with external logins it still goes on to the comparisons.
                if ((String.IsNullOrEmpty(password)) && (loginInformation.ExternalLogins.Count == 0))
                    return null;

                // The normal password is checked first; the temporary password is tried only if
                // this comparison fails.
                if (new PasswordField(loginInformation.InternalPassword).IsEqual(password))
                {
                    // InternalPasswordExpiration is DateTime.MaxValue when no maximum age applies,
                    // so this only fires for aged passwords.
                    if (DateTime.Now > loginInformation.InternalPasswordExpiration)
                    {
                        // fix for bug 47410 to send expire message to client
                        ThrowSoapTypedDetailedException(
                            S._S("Authorize: Password is expired!", context.GetHttpContext().Request),
                            "DataLayer.Security.PasswordExpiredException, DataLayer");
                    }

                    // While the plaintext is at hand, a password stored under a non-default hash
                    // is rehashed with the default algorithm when the tenant is configured for the
                    // default.
                    PasswordHashAlgorithm hashAlgorithm = MetaDataDefinition.TenantUtility.GetPasswordHashAlgorithm(connParams.TenantId, "Frs_CompositeContract_Identity");
                    PasswordHash passwordHash;
                    PasswordHash.TryCreate(loginInformation.InternalPassword, out passwordHash);

                    if (hashAlgorithm == PasswordHashAlgorithm.Default && passwordHash.Algorithm != PasswordHashAlgorithm.Default)
                    {
                        // The upgrade runs on its own open connection and transaction, separate
                        // from the caller's.
                        using (Connection con = new Connection(connParams, Connection.State.Open))
                        {
                            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(con);
                            string loginIdField;
                            string passwordField;
                            // Both layouts match on LoginID; only the password column differs
                            // between the identity store and the employee table.
                            if (identityStoreInfo.StoreExists)
                            {
                                loginIdField = LoginIDFieldName;
                                passwordField = "Password";
                            }
                            else
                            {
                                loginIdField = LoginIDFieldName;
                                passwordField = InternalPasswdFieldName;
                            }

                            PasswordPolicy policy = PasswordPolicy.ReadFromDB(con);

                            UserPasswordHistory history = new UserPasswordHistory(
                                loginInformation.LoginId, policy.HistoryDepth);
                            Update upd = new Update(identityStoreInfo.IdentityStoreTableName);
                            ITransaction transaction = con.StartTransaction();

                            // A fresh salted hash of the supplied password using the default
                            // algorithm is written and also recorded in history.
                            string passwordToUpdate = PasswordField.CreateSaltedPassword(PasswordHashAlgorithm.Default, password);

                            upd.Connection = con;
                            upd.SetValue(passwordField, passwordToUpdate);
                            // Resetting the password date to today restarts the password-age
                            // countdown computed in GetLoginInformation.
                            upd.SetValue(InternalPwdDateTimeFieldName, DateTime.Now.Date);
                            bool savePassWordSucceeded = true;

                            upd.AddWhere(r => r.tf[loginIdField] == loginInformation.LoginId);
                            // Continues only when exactly one row matched the login id.
                            if (upd.Execute() == 1)
                            {
                                // History is written only when the policy keeps history; a failed
                                // history insert rolls back the hash change and throws
                                // PasswordPolicyException.
                                if (policy.HistoryDepth > 0)
                                {
                                    if (history.AddCurrentPasswordToHistory(con, passwordToUpdate) == 1)
                                        savePassWordSucceeded = true;
                                    else
                                        savePassWordSucceeded = false;
                                }
                                //Cleanup Old History
                                history.CleanupPasswordHistory(con);

                                if (savePassWordSucceeded)
                                    transaction.Commit();
                                else
                                {
                                    transaction.Rollback();
                                    throw new PasswordPolicyException(S._E("Something went wrong in security upgrade. Please retry after few minutes"));
                                }
                            }
                        }
                    }
                    // TempPassword false marks a sign-in with the regular password.
                    return new AuthResult()
                    {
                        LoginID = loginInformation.LoginId,
                        TempPassword = false
                    };
                }
                else if (PasswordField.CompareSaltedPassword(loginInformation.TempInternalPassword, password))
                {
                    // TempPasswordExpiration is three days after the temporary password's
                    // timestamp, set in GetLoginInformation; after that the detailed expiry error
                    // is raised.
                    if (loginInformation.TempPasswordExpiration < DateTime.Now)
                    {
                        //Fix for bug 47410: check if detailed exceptions message exchange is configured, if yes - then send detailed exception message
                        ThrowSoapDetailedException(
                            S._S("Authorize: Temp Password is expired! Make request for another one", context.GetHttpContext().Request));
                    }
                    // TempPassword true lets the caller tell that the user signed in with a
                    // temporary password.
                    return new AuthResult()
                    {
                        LoginID = loginInformation.LoginId,
                        TempPassword = true
                    };
                }
            }

            return null;
        }
        /// <summary>
        /// Verifies a device biometric token for users with internal authentication; returns null
        /// when internal auth is off, the token is empty or it differs from the stored one.
        /// </summary>
        private async Task<AuthResult> AuthenticateInternalBioMetric(
            string tenantId,
            string DeviceId,
            string userName,
            string bioMetricToken,
            LoginInformation loginInformation,
            IConnection connection,
            bool inplaceLdapAuth,
            IAccountLockingTenantData accountLockingTenantData,
            ISessionContext context)
        {
            if (loginInformation.TryInternalAuth)
            {

                if (string.IsNullOrEmpty(bioMetricToken))
                    return null;

                // Encryption and decryption of the token and device id use the tenant's key
                // through the config service.
                IConfigServiceAPI configService = ServiceFactory.GetService<IConfigServiceAPI>();
                configService.GetEncryptionKey(tenantId);
                // The stored and supplied tokens are compared in their encrypted form with exact
                // string equality before decrypting.
                if (loginInformation.BioMetricToken == bioMetricToken)
                {
                    bioMetricToken = configService.Decrypt(bioMetricToken, tenantId);

                    // The decrypted token is '$'-separated and its third field holds the expiry as
                    // DateTime ticks; a token with fewer fields makes the index throw.
                    long tokenExpirtyTIme = long.Parse(bioMetricToken.Split('$')[2]);
                    // On expiry the device's token is revoked first, with the device id encrypted
                    // to match its stored form, and then the detailed expiry error is raised.
                    if (DateTime.Now.Ticks > tokenExpirtyTIme)
                    {
                        // fix for bug 47410 to send expire message to client
                        RevokeBioMetricToken(configService.Encrypt(DeviceId, tenantId), connection);
                        ThrowSoapTypedDetailedException(
                            S._S("Authorize: BioMetricToken is expired!", context.GetHttpContext().Request),
                            "DataLayer.Security.BioMetricTokenExpiredException, DataLayer");
                    }
                    // A biometric sign-in is also refused once the internal password has aged out,
                    // revoking the device token the same way.
                    if (DateTime.Now > loginInformation.InternalPasswordExpiration)
                    {
                        // fix for bug 47410 to send expire message to client
                        RevokeBioMetricToken(configService.Encrypt(DeviceId, tenantId), connection);
                        ThrowSoapTypedDetailedException(
                            S._S("Authorize: Password is expired!", context.GetHttpContext().Request),
                            "DataLayer.Security.PasswordExpiredException, DataLayer");
                    }

                    return new AuthResult()
                    {
                        LoginID = loginInformation.LoginId,
                        TempPassword = false
                    };
                }

            }
            return null;
        }

        /// <summary>
        /// Does not check the password; returns the user's external logins so the caller can
        /// continue sign-on with a provider, or null when the user has none.
        /// </summary>
        private AuthResult AuthenticateExternal(
            string userName,
            string password,
            ConnectionParams connParams,
            LoginInformation loginInformation,
            bool inplaceLdapAuth,
            IAccountLockingTenantData accountLockingTenantData,
            ISessionContext context)
        {
            for (int i = 0; i < loginInformation.ExternalLogins.Count; i++)
            {
                SsoLoginInfoExt externalLogin = loginInformation.ExternalLogins[i];
                String loginId = externalLogin.AuthInfo.LoginId;
                if (((externalLogin.ProviderType == ExternalAuthenticationType.LDAP) & inplaceLdapAuth) ||
                    (externalLogin.ProviderType == ExternalAuthenticationType.ExplicitLDAP))
                {
                    throw new NotImplementedException("In-place LDAP auth");
                }

                List<SsoLoginInfoExt> infos = loginInformation.ExternalLogins;
                AuthResult res = new AuthResult();
                // Since the loop returns during its first pass, i is 0 and the array holds every
                // external login, last-used first.
                SsoLogin[] ssoAuthInfo = new SsoLogin[infos.Count - i];
                for (int j = i; j < infos.Count; j++)
                {
                    ssoAuthInfo[j - i] = infos[j].AuthInfo;
                    // IsSsoLdap is set if any of the listed logins is LDAP.
                    if (infos[j].ProviderType == ExternalAuthenticationType.LDAP)
                    {
                        res.IsSsoLdap = true;
                    }
                }
                res.SsoAuthInfo = ssoAuthInfo;
                return res;
            }
            return null;
        }
        /// <summary>
        /// Checks the old password and confirmation, hashes the new password and stores it with
        /// history; validation failures are reported through ExceptionState instead of exceptions.
        /// </summary>
        public async Task<ChangePasswordResult> ChangePassword(
            string oldPassword,
            string newPassword,
            string confirm,
            PasswordHashAlgorithm algorithm,
            ISessionContext context,
            IExecuteAction executeAction)
        {
            // The stored policy is adjusted for this session's attributes before its history depth
            // is used.
            PasswordPolicy policy = PasswordPolicy.ReadFromDB(context.GetConnection()).EffectivePolicyNeutralisedWithAttributes(context);
            ChangePasswordResult result = new ChangePasswordResult();

            UserContext uc = UserContext.Load(context);
            // When internal password change is disabled for the profile, the method returns
            // InternalAccountDisabled with Validation set and writes nothing.
            if (UserContext.GetInternalAuthentication(uc.Profile)
                .Equals(SecurityConstants.InternalChangePasswordDisabled))
            {
                result.ExceptionState = ValidationExceptionState.InternalAccountDisabled;
                result.Validation = true;
                return result;
            }

            IConnection con = context.GetConnection();
            string dataTableName = string.Empty;
            string whereClauseFieldName, passwordFieldName;
            var identityStoreInfo = IdentityStore.GetIdentitystoreInfo(con);
            // The identity store is updated by RecId in its own password column; otherwise the
            // employee table is updated by login id.
            if (identityStoreInfo.StoreExists)
            {
                dataTableName = identityStoreInfo.IdentityStoreTableName;
                passwordFieldName = identityStoreInfo.PasswordFieldName;
                whereClauseFieldName = "RecId";
            }
            else
            {
                var HEATEmployee = new ServiceManager.DataLayer.Contract.Entities.EmployeeRecord();
                dataTableName = HEATEmployee.EntityName();
                passwordFieldName = HEATEmployee.InternalAuthPasswdFieldName();
                whereClauseFieldName = SecurityConstants.EmployeeLoginIdFieldName;
            }
            try
            {
                // Confirmation mismatch is checked before the old password, so only one error
                // state is reported.
                if (newPassword != confirm)
                {
                    result.ExceptionState = ValidationExceptionState.NewAndConfirmationPasswordMissmatch;
                }
                else if (!new PasswordField(uc.Password).IsEqual(oldPassword))
                {
                    result.ExceptionState = ValidationExceptionState.OldPasswordMissmatch;
                }
                else
                {
                    string passwordToUpdate;
                    PasswordHashAlgorithm hashAlgorithm = MetaDataDefinition.TenantUtility.GetPasswordHashAlgorithm(con.ApplicationID, "Frs_CompositeContract_Identity");

                    // A tenant set to the default algorithm always gets it; otherwise the caller's
                    // algorithm is used.
                    if (hashAlgorithm == PasswordHashAlgorithm.Default)
                    {
                        passwordToUpdate = PasswordField.CreateSaltedPassword(PasswordHashAlgorithm.Default, newPassword);
                    }
                    else
                        passwordToUpdate = PasswordField.CreateSaltedPassword(algorithm, newPassword);

                    UserPasswordHistory history = new UserPasswordHistory(uc.LoginId, policy.HistoryDepth);

                    //Change the password in DB
                    result.Validation = UserContext.SetPassword(
                        uc,
                        passwordToUpdate,
                        DateTime.Now,
                        true,
                        con,
                        dataTableName,
                        passwordFieldName,
                        whereClauseFieldName);
                    // A history entry is added only when the policy keeps history; cleanup of old
                    // entries runs either way.
                    if (policy.HistoryDepth > 0)
                    {
                        history.AddCurrentPasswordToHistory(con, passwordToUpdate);
                    }

                    //Cleanup Old History
                    history.CleanupPasswordHistory(con);
                }
            }
            catch (SoapException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Non-SOAP failures are logged with the user's record id and swallowed, so the
                // caller receives the result as it stood when the error occurred.
                DataLayer.Security.Sso.SsoErrorLog.Error(con.ApplicationID, S._S("Error occurred while changing the password of user" + uc.UserRecId), exc);
            }
            return result;
        }

        /// <summary>
        /// Builds LoginInformation from the login query rows: the first row supplies user-level
        /// fields and each row may add one external login. Returns null when there are no rows, or
        /// when the first row enables neither internal nor external authentication.
        /// </summary>
        internal async Task<LoginInformation> GetLoginInformation(string loginId, bool isExternalLoginSupplied, string ldapConnectionString,string desiredPrimaryEmail, AccountLockingConfiguration accountLockingConfiguration, IConnection connection)
        {
            LoginInformation loginInformation = null;
            List<SsoLoginInfoExt> externalLogins = new List<SsoLoginInfoExt>();
            String userRecId = null;
            String userLastExternalLoginId = null;
            bool tryExternal = false;
            bool first = true;

            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);
            AsyncQuery loginListQuery;
            // The identity-store and employee layouts need different query builders and different
            // column names below.
            if (identityStoreInfo.StoreExists)
            {
                loginListQuery = await GetIdentityLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection).ConfigureAwait(false);
            }
            else
            {
                loginListQuery = await GetLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection).ConfigureAwait(false);
            }
            String disabledField, isInternalField, isExternalField, userRecIdField, userLastExternalLoginIdField,
                loginIdField, internalPwdDateTimeField, passwordExpirationField, tempPasswdDatetimeField, internalPasswdField,
                tempInternalPasswdField, primaryEmailField;
            // The query is disposed when this block exits, after the rows have been read.
            using (AsyncQuery loginList = loginListQuery)
            {
                loginList.Connection = connection;
                // The identity store exposes disabled, internal, external, record id and password
                // under its own names; the remaining columns are shared.
                if (identityStoreInfo.StoreExists)
                {
                    disabledField = "store.IsDisabled";
                    isInternalField = "IsInternal";
                    isExternalField = "IsImported";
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
                    disabledField = "u." + DisabledFieldName;
                    isInternalField = IsInternalFieldName;
                    isExternalField = IsExternalFieldName;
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

                IAsyncEnumerator<Record> lrs = loginList.GetAsyncEnumerator();
                try
                {
                    while (await lrs.MoveNextAsync().ConfigureAwait(false))
                    {
                        Record rf = lrs.Current;
                        // User-level fields come from the first row only; later rows differ only
                        // in their external login columns.
                        if (first)
                        {
                            // A disabled user raises the user-disabled error before any
                            // credentials are looked at.
                            if (rf.tf[disabledField].FetchBool() == true)
                            {
                                ThrowSoapDetailedException(AuthentificationUserDisabledException.USER_IS_CURRENTLY_DISABLED);
                            }
                            bool tryInternal = rf.tf[isInternalField].FetchBool() == true;
                            tryExternal = rf.tf[isExternalField].FetchBool() == true;
                            userRecId = rf.tf[userRecIdField].GetString();
                            userLastExternalLoginId = rf.tf[userLastExternalLoginIdField].GetString();

                            DateTime passwordExpiration = DateTime.MaxValue;
                            // Expiry applies only when a password date exists and the
                            // PasswordExpiration flag is not true; e.g. a password set 10 days ago
                            // with a maximum age of 90 expires in 80 days.
                            if (!rf.tf[internalPwdDateTimeField].IsNull() &&
                                !rf.tf[passwordExpirationField].FetchBool().GetValueOrDefault())
                            {
                                PasswordPolicy policy = PasswordPolicy.ReadFromDB(connection);
                                // A maximum age of zero or less leaves the expiry at
                                // DateTime.MaxValue.
                                if (policy.MaximumPasswordAge > 0)
                                {
                                    passwordExpiration = (DateTime)rf.tf[internalPwdDateTimeField].FetchDateTime();
                                    passwordExpiration = passwordExpiration.AddDays(policy.MaximumPasswordAge);
                                }
                            }

                            // The temporary password expires three days after its timestamp, or
                            // never when no timestamp is stored.
                            DateTime tempPasswordExpiration = DateTime.MaxValue;
                            if (!rf.tf[tempPasswdDatetimeField].IsNull())
                            {
                                tempPasswordExpiration = ((DateTime)rf.tf[tempPasswdDatetimeField].FetchDateTime()).AddDays(3);
                            }

                            // Internal authentication takes precedence; an external-only user gets
                            // a LoginInformation without password values.
                            if (tryInternal)
                            {
                                loginInformation = new LoginInformation(
                                    userRecId,
                                    rf.tf[internalPasswdField],
                                    rf.tf[tempInternalPasswdField],
                                    passwordExpiration,
                                    tempPasswordExpiration,
                                    externalLogins,
                                    rf.tf[loginIdField],tryExternal);
                            }
                            else if (tryExternal)
                            {
                                loginInformation = new LoginInformation(userRecId, externalLogins, rf.tf[loginIdField]);
                            }
                            // PrimaryEmail is read only when a desired email was requested, which
                            // is what GetSaaSAndExternalLogin depends on.
                            if (!String.IsNullOrEmpty(desiredPrimaryEmail) && loginInformation != null)
                            {
                                loginInformation.PrimaryEmail = rf.tf[primaryEmailField].GetString();
                            }

                            // Lock state is read only with an enabled locking configuration; an
                            // empty LockType means NoLock, otherwise the text is parsed as an enum
                            // name.
                            if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled && loginInformation != null)
                            {
                                string locktypestring = rf.tf["LockType"].GetString();
                                loginInformation.LockType = string.IsNullOrEmpty(locktypestring) ?
                                    LockType.NoLock : (LockType)Enum.Parse(typeof(LockType), locktypestring);
                                loginInformation.LockDate = rf.tf["LockDate"].FetchDateTime();
                                loginInformation.LogonAttemptsCount = Convert.ToInt32(rf.tf["LoginAttemptCount"].GetValue());
                            }
                        }
                        // External logins are collected from every row, the first included, but
                        // only for users with external authentication enabled.
                        if (tryExternal)
                        {
                            if (!rf.tf[ExternalLoginIdName].IsNull())
                            {
                                String externalLoginId = rf.tf[ExternalLoginIdName].GetString();
                                // The last-used login is moved to the front, e.g. rows A, B (last
                                // used), C give the list B, A, C.
                                bool lastUsed = (externalLoginId == userLastExternalLoginId);
                                ExternalAuthenticationType providerType = ExternalAuthenticationTypeUtils.ParseProviderType(
                                    rf.tf[AuthenticationProviderType].GetString());
                                SsoLoginInfoExt newLogin = new SsoLoginInfoExt(
                                    rf.tf[ExternalLoginFieldName].GetString(),
                                    rf.tf[ExternalServerNameFieldName].GetString(),
                                    providerType);
                                newLogin.RecId = externalLoginId;
                                if (lastUsed)
                                    externalLogins.Insert(0, newLogin);
                                else
                                    externalLogins.Add(newLogin);
                            }
                            else if ((!String.IsNullOrEmpty(ldapConnectionString)
                                & first) && !rf.tf[ExternalLoginIDOldFieldName].IsNull())
                            {
                                // When a row has no external login id, the older
                                // ExternalAuthLoginID column on the first row becomes an
                                // ExplicitLDAP login using the supplied connection string.
                                externalLogins.Add(new SsoLoginInfoExt(
                                    rf.tf[ExternalLoginIDOldFieldName].GetString(), ldapConnectionString, ExternalAuthenticationType.ExplicitLDAP));
                            }
                        }
                        // Cleared after each row so the user-level fields above are read only
                        // once.
                        first = false;
                    } // while
                }
                finally
                {
                    // The row enumerator is disposed even when the disabled-user error or a
                    // parsing error is thrown mid-read.
                    if (lrs != null)
                        await lrs.DisposeAsync().ConfigureAwait(false);
                }

                return loginInformation;
            }
        }
    }
}
