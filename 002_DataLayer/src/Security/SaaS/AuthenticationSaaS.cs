/*
 * Authenticates tenant users against either a composite identity table or the profile table, and
 * manages the data around that: external and SSO logins, biometric device tokens, password changes
 * and concurrent-session limits. The login entry points first load a LoginInformation through
 * GetLoginInformation or GetBioMetricLoginInformation. Those methods build their query with
 * GetIdentityLoginListQuery or GetLoginListQuery, depending on whether the identity store exists.
 * The entry points then pass that LoginInformation to private handlers that return an AuthResult
 * or throw a SoapException. Password writes (ChangePassword and the hash upgrade in
 * AuthenticateInternal) both run the store update and the password-history insert in one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Exceptions;
using DataLayer.Logging;
using DataLayer.MetaDataCache;
using DataLayer.Security.IIDM;
using DataLayer.Security.SaaS;
using DataLayer.Security.Sso;
using DataLayer.TenantServices.Abstractions;
using DataLayer.Utilities;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Notification.SL;
using Heat.Authentication.Sso.Contracts;
using MetaDataDefinition;
using Newtonsoft.Json.Linq;
using ServiceManager.DataLayer.Contract;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.Telemetry.EventsAndCounters;
using static DataLayer.QuerySyntax;

namespace DataLayer.Security.SaaS
{
      /// <summary>
      /// Holds no instance state beyond constants, so each call works only on the connection or
      /// connection parameters it is given. Methods that create their own Connection dispose it
      /// before returning.
      /// </summary>
      public class AuthenticationSaaS : IAuthentication
      {
            /// <summary>
            /// Column names shared by the profile-table and identity-table queries. Several of them
            /// are output aliases that GetLoginListQuery and GetIdentityLoginListQuery assign, so
            /// GetLoginInformation can read either query with the same names.
            /// </summary>
            private const string LoginIDFieldName = "LoginID";
            private const string PrimaryEmailFieldName = "PrimaryEmail";
            private const string IsInternalFieldName = "IsInternalAuth";
            private const string InternalPasswdFieldName = "InternalAuthPasswd";
            private const string InternalPwdDateTimeFieldName = "InternalPwdDateTime";
            private const string TempInternalPasswdFieldName = "TempInternalAuthPassword";
            private const string TempPasswdDatetimeFieldName = "TempPwdDatetime";
            private const string IsExternalFieldName = "IsExternalAuth";
            private const string ExternalLoginIDOldFieldName = "ExternalAuthLoginID";
            private const string DisabledFieldName = "Disabled";
            private const string PasswordExpirationFieldName = "PasswordExpiration";
            private const string UserRecIdFieldName = "EmployeeRecId";
            private const string UserLastExternalLoginIdFieldName = "LastExternalLoginId";
            private const string ExternalLoginFieldName = "ExternalLogin";
            private const string ExternalLoginIdName = "ExternalLoginId";
            private const string ExternalServerNameFieldName = "ExternalServerName";
            private const string AuthenticationProviderType = "ProviderType";

            #region IAuthentication Members

            /// <summary>
            /// Shared signature for AuthenticateInternal and AuthenticateExternal, which lets
            /// AuthenticateUser put them in an array in either order and call them in turn with
            /// identical arguments.
            /// </summary>
            private delegate AuthResult AuthenticateHandler(
                  string userName,
                  string password,
                  DataLayer.ConnectionParams connParams,
                  LoginInformation loginInformation,
                  bool inplaceLdapAuth,
                  IAccountLockingTenantData accountLockingTenantData,
                  ISessionContext context
                  );

            /// <summary>
            /// Tries both internal and external authentication for one user name and picks a
            /// result. An unlocked result wins over a locked one, and any result wins over an
            /// exception. It returns null when the user is not found or neither handler produced a
            /// result.
            /// </summary>
            public AuthResult AuthenticateUser(
                  string userName,
                  string password,
                  TenantSecondaryKeyParams secondaryKeyParams,
                  DataLayer.ConnectionParams connParams,
                  string ldapConnectionString,
                  bool useExternalAuthFirst,
                  bool inplaceLdapAuth,
                  IAccountLockingTenantData accountLockingTenantData,
                  ISessionContext context
                  )
            {
                  // The connection is used only for the login lookup. The handlers receive
                  // connParams and open their own connections where they need one.
                  using (var connection = new Connection(connParams, Connection.State.Open))
                  {
                        // Reads accountLockingTenantData.Configuration without a null check, so
                        // the caller must supply that object. A null result here means no usable
                        // internal or external user row, and the method stops without trying any
                        // handler.
                        LoginInformation loginInformation = GetLoginInformation(userName, false, null, null, accountLockingTenantData.Configuration, connection);
                        if (loginInformation == null)
                        {
                              return null;
                        }

                        // useExternalAuthFirst only changes the order in which results are
                        // collected. That order matters below, because when every result is locked
                        // the first one collected is returned.
                        AuthenticateHandler[] authenticateHandlers;
                        if (useExternalAuthFirst)
                        {
                              authenticateHandlers = new[] { new AuthenticateHandler(AuthenticateExternal), new AuthenticateHandler(AuthenticateInternal) };
                        }
                        else
                        {
                              authenticateHandlers = new[] { new AuthenticateHandler(AuthenticateInternal), new AuthenticateHandler(AuthenticateExternal) };
                        }

                        // Only the first non-SOAP exception is kept. This lets the second handler
                        // still run after the first one throws, for example when
                        // AuthenticateExternal throws NotImplementedException for an LDAP login.
                        Exception firstException = null;
                        // Collects every non-null result so that lock state can be compared after
                        // both handlers have run.
                        List<AuthResult> authResultsWithoutLock = new List<AuthResult>();
                        foreach (AuthenticateHandler authenticateHandler in authenticateHandlers)
                        {
                              try
                              {
                                    AuthResult ar = authenticateHandler(userName, password, connParams, loginInformation, inplaceLdapAuth, accountLockingTenantData, context);
                                    if (ar != null)
                                    {
                                          authResultsWithoutLock.Add(ar);
                                    }
                              }
                              catch (SoapException)
                              {
                                    // SoapExceptions come from ThrowSoapDetailedException and
                                    // ThrowSoapTypedDetailedException (expired or disabled cases).
                                    // They stop authentication at once instead of falling through
                                    // to the other handler.
                                    throw;
                              }
                              catch (Exception ex)
                              {
                                    if (firstException == null)
                                          firstException = ex;
                              }
                        }
                        // Example: internal returns a result with RequiredLockType Temporary and
                        // external returns one with None; the external result is returned even if
                        // internal ran first.
                        foreach (AuthResult ar in authResultsWithoutLock)
                        {
                              if (ar.RequiredLockType == LockType.None)
                              {
                                    return ar;
                              }
                        }
                        // Every result is locked here, so the earliest one collected is returned
                        // and the caller can act on its lock type.
                        if (authResultsWithoutLock.Count > 0)
                        {
                              return authResultsWithoutLock[0];
                        }
                        // An exception is rethrown only when no handler produced any result; a
                        // successful handler hides the other handler's failure.
                        if (firstException != null)
                        {
                              throw firstException;
                        }
                  }

                  // Reached only when both handlers returned null without throwing.
                  return null;
            }

            /// <summary>
            /// Authenticates a user from a device id and biometric token instead of a password.
            /// Only the internal biometric check is tried; secondaryKeyParams, ldapConnectionString
            /// and useExternalAuthFirst are not read.
            /// </summary>
            public AuthResult AuthenticateBioMetricUser(
                  string tenantId,
                  string deviceId,
                  string userName,
                  string bioMetricToken,
                  TenantSecondaryKeyParams secondaryKeyParams,
                  DataLayer.ConnectionParams connParams,
                  string ldapConnectionString,
                  bool useExternalAuthFirst,
                  bool inplaceLdapAuth,
                  IAccountLockingTenantData accountLockingTenantData,
                  ISessionContext context
                  )
            {
                  using (var connection = new Connection(connParams, Connection.State.Open))
                  {
                        // Loads the stored token for this device and login together with the
                        // user's password data; null means the user row was not found.
                        LoginInformation loginInformation = GetBioMetricLoginInformation(tenantId, userName, false, null, null, accountLockingTenantData.Configuration, connection, deviceId, bioMetricToken);
                        if (loginInformation == null)
                        {
                              return null;
                        }

                        Exception firstException = null;
                        try
                        {
                              // A result that requires a lock is not returned. The method then
                              // falls through and returns null, so a locked user cannot log in
                              // with a biometric token.
                              AuthResult ar = AuthenticateInternalBioMetric(tenantId, deviceId, userName, bioMetricToken, loginInformation, connection, inplaceLdapAuth, accountLockingTenantData, context);
                              if (ar != null && ar.RequiredLockType == LockType.None)
                              {
                                    return ar;
                              }
                        }
                        catch (SoapException)
                        {
                              throw;
                        }
                        catch (Exception ex)
                        {
                              if (firstException == null)
                                    firstException = ex;
                        }
                        // Every exception caught here is rethrown: SoapExceptions directly above,
                        // others at this point.
                        if (firstException != null)
                        {
                              throw firstException;
                        }
                  }

                  return null;
            }

            /// <summary>
            /// Resolves the login id registered for a device; GetLoginIdWithDeviceId encrypts the
            /// device id before matching it.
            /// </summary>
            public string GetLoginId(string deviceId, string tenantId, DataLayer.ConnectionParams connParams)
            {
                  string loginId = GetLoginIdWithDeviceId(deviceId, tenantId, connParams);
                  return loginId;
            }

            /// <summary>
            /// Looks a user up by the older ExternalAuthLoginID column of the Profile table and
            /// returns a result carrying only the LoginID, and only when IsExternalAuth is set.
            /// </summary>
            [Obsolete("Authentication via ExternalAuthLoginID is not supported any more.")]
            public AuthResult AuthenticateDomainUser(
                  string userName,
                  TenantSecondaryKeyParams secondaryKeyParams,
                  DataLayer.ConnectionParams connParams,
                  ISessionContext context)
            {
                  // The query is disposed after the connection, because the connection's using
                  // block is nested inside it.
                  using (Query q = new Query())
                  {
                        q.AddTables("Profile");
                        q.AddFields(LoginIDFieldName, IsInternalFieldName, InternalPasswdFieldName,
                             IsExternalFieldName, ExternalLoginIDOldFieldName, DisabledFieldName);
                        q.AddWhere(r => r.tf[ExternalLoginIDOldFieldName] == userName);

                        AuthResult ar = null;

                        using (var connection = new Connection(connParams, Connection.State.Open))
                        {
                              q.Connection = connection;
                              // Iterates all matching rows so that duplicates are detected instead
                              // of silently taking the first one.
                              foreach (Record r in q)
                              {
                                    // The check runs before the disabled and external checks. A
                                    // second row therefore throws only when an earlier row already
                                    // produced a result, meaning it was an external-auth user.
                                    if (ar != null)
                                          throw new Exception(S._S("Multiple user records for login ID {0}.", userName));
                                    string storedLoginID;

                                    // A disabled row throws even when an earlier row already
                                    // matched.
                                    if ((r.tf[DisabledFieldName].FetchBool() ?? false))
                                          throw new AuthentificationUserDisabledException(userName);

                                    storedLoginID = (string)r.tf[LoginIDFieldName];
                                    // Rows whose external flag is false or null are skipped and
                                    // leave ar unchanged, so a non-external user ends with a null
                                    // result.
                                    if ((r.tf[IsExternalFieldName].FetchBool() ?? false))
                                    {
                                          ar = new AuthResult() { LoginID = storedLoginID };
                                    }
                              }

                              return ar;
                        }
                  }
            }

            /// <summary>
            /// Finds an enabled user by exact LoginID in whichever table the identity store uses
            /// and reports whether it is a named user. No password is checked.
            /// </summary>
            public AuthResult FindUserByName(string userName, DataLayer.ConnectionParams connParams, ISessionContext context)
            {
                  // Search user by LoginId
                  using (var connection = new Connection(connParams, Connection.State.Open))
                  {
                        // Supplies the name of the disabled-flag column, which differs between the
                        // identity table and the profile table.
                        IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);

                        var isNamedUserColumnName = "IsNamedUser";

                        using (Query q = new Query() { Connection = connection })
                        {
                              q.AddTables(IdentityStore.GetIdentityStoreTableName(connection));
                              q.AddFields(LoginIDFieldName, isNamedUserColumnName);

                              // A null disabled flag counts as enabled.
                              q.AddWhere(r => r.tf[LoginIDFieldName] == userName
                                                      && (r.tf[identityStoreInfo.IsDisabledFieldName] == null || r.tf[identityStoreInfo.IsDisabledFieldName] == false));

                              try
                              {
                                    // SingleOrDefault returns null for zero rows and throws
                                    // InvalidOperationException for two or more, which the catch
                                    // below converts into a message naming the login.
                                    AuthResult loginInfo = q.Select(r => new AuthResult()
                                                                          {
                                                                                LoginID = r.tf[LoginIDFieldName].GetString(),
                                                                                IsNamedUser = r.tf[isNamedUserColumnName].IsNull() ? false : r.tf[isNamedUserColumnName].FetchBool().Value
                                                                          })
                                          .SingleOrDefault();
                                    return loginInfo;
                              }
                              catch (InvalidOperationException)
                              {
                                    // Example: two enabled rows with LoginID "jdoe" make
                                    // SingleOrDefault throw, and the caller receives an
                                    // AuthenticationSaaSException instead.
                                    throw new AuthenticationSaaSException(S._E("Multiple user records for login ID {0}.", userName));
                              }
                        }
                  }
            }

            /// <summary>
            /// Returns the SSO logins of one provider type that are linked to a user looked up by
            /// internal LoginID. Account locking is not requested.
            /// </summary>
            public SsoLogin[] GetUserExternalLogins(
                  string userName,
                  ExternalAuthenticationType providerType,
                  IConnection connection)
            {
                  // Passing false means userName is matched against the LoginID column, not
                  // against external login names.
                  LoginInformation loginInformation = GetLoginInformation(userName, false, null, null, null, connection);
                  if (loginInformation != null)
                  {
                        // Keeps the order of loginInformation.ExternalLogins, which is provider
                        // SortOrder, with the last-used external login moved to the front.
                        SsoLogin[] ssoLogins =
                              loginInformation.ExternalLogins
                                    .Where(l => l.ProviderType == providerType)
                                    .Select(l => l.AuthInfo)
                                    .ToArray();
                        return ssoLogins;
                  }
                  else
                  {
                        // An unknown or unusable user yields an empty array, never null.
                        return new SsoLogin[] { };
                  }
            }

            /// <summary>
            /// Maps an external login id to the internal LoginID and SsoLogin that own it. When no
            /// link exists but the supplied email matches the profile's primary email, it links the
            /// external login to that profile first. It returns a pair of nulls when nothing can be
            /// matched or linked.
            /// </summary>
            public KeyValuePair<string, SsoLogin> GetSaaSAndExternalLogin(
                  string externalLoginId,
                  ExternalAuthenticationType providerType,
                  string emailForExistingProfile,
                  string providerName,
                  IConnection connection,
                  ISessionContext context)
            {
                  // Passing true searches by external login name. When emailForExistingProfile is
                  // given, a row whose primary email matches also qualifies, so a profile with no
                  // link yet can still be found.
                  LoginInformation loginInformation = GetLoginInformation(externalLoginId, true, null, emailForExistingProfile, null, connection);
                  SsoLogin externalLogin = null;

                  if (loginInformation != null)
                  {
                        // Rows can come from the primary-email match, so each login is compared to
                        // the requested id instead of taking the first.
                        foreach (var externalLoginInfo in loginInformation.ExternalLogins)
                        {
                              // The comparison ignores case, so "User@x" matches a stored
                              // "user@x".
                              if (String.Compare(externalLoginInfo.AuthInfo.LoginId, externalLoginId, StringComparison.OrdinalIgnoreCase) == 0)
                              {
                                    externalLogin = externalLoginInfo.AuthInfo;
                                    break;
                              }
                        }

                        // Linking needs both an email and a provider name. Without them an
                        // unmatched profile gives the null pair below.
                        if (externalLogin == null && !String.IsNullOrEmpty(emailForExistingProfile) && !String.IsNullOrEmpty(providerName))
                        {
                              // The profile must allow external authentication, and its stored
                              // primary email must equal the supplied email ignoring case.
                              // AddExternalLogin returns null when the provider is not found or
                              // the insert fails, which also leads to the null pair.
                              if (loginInformation.ExternalAuthenticationEnabled && emailForExistingProfile.Equals(loginInformation.PrimaryEmail, StringComparison.OrdinalIgnoreCase))
                              {
                                    externalLogin = AddExternalLogin(loginInformation.EmployeeRecId, providerName, externalLoginId, connection, context);
                              }
                        }
                  }

                  // loginInformation is not null here, because externalLogin can only be set
                  // inside the block above.
                  if (externalLogin != null)
                  {
                        return new KeyValuePair<string, SsoLogin>(loginInformation.LoginId, externalLogin);
                  }
                  else
                  {
                        return new KeyValuePair<string, SsoLogin>(null, null);
                  }
            }

            /// <summary>
            /// Lists enabled SSO-type providers (external name, Kerberos, SAML and OpenID Connect)
            /// in SortOrder and maps each provider name to its IsDefault flag. A null IsDefault
            /// becomes false.
            /// </summary>
            public Dictionary<string, bool> GetIdentityInitiatedProviderNames(IConnection connection)
            {
                  using (var query = new Query() { Connection = connection })
                  {
                        query.AddFields("Name", "IsDefault");

                        // Select from Bradalin_AuthenticationProvider
                        query.AddTable("Bradalin_AuthenticationProvider");
                        // The provider type column holds the enum names as text, so the filter
                        // compares against ToString() of each enum value.
                        string[] ssoProviderTypes = new string[]
                              {
                                    ExternalAuthenticationType.ExternalName.ToString(),
                                    ExternalAuthenticationType.Kerberos.ToString(),
                                    ExternalAuthenticationType.SAML.ToString(),
                                    ExternalAuthenticationType.OpenIdConnect.ToString()
                              };

                        // Providers of any type outside this list, such as LDAP, are excluded.
                        query.AddWhere(r => SQLFunctions.In(r.tf[AuthenticationProviderType], ssoProviderTypes));
                        query.AddWhere(r => r.tf[DisabledFieldName] == null || r.tf[DisabledFieldName] == false);

                        query.AddOrderBy(r => r.tf["SortOrder"]);
                        var result = query.Select(r => new KeyValuePair<string, bool>(r.tf["Name"].GetString(), r.tf["IsDefault"].FetchBool() ?? false));
                        // Names are keyed case-sensitively. Two enabled providers with the same
                        // name make ToDictionary throw ArgumentException.
                        return result.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);
                  }
            }

            /// <summary>
            /// For an MSP tenant, narrows the provider list to providers owned by that tenant's
            /// primary MSP organizational units plus providers with no owner. For any other call it
            /// defers to the unfiltered overload.
            /// </summary>
            public Dictionary<string, bool> GetIdentityInitiatedProviderNames(IConnection connection, string tenantId, bool isMSP = false)
            {
                  // Either a non-MSP call or a missing tenant id falls back to all providers.
                  if (!isMSP || String.IsNullOrEmpty(tenantId))
                        return GetIdentityInitiatedProviderNames(connection);

                  using (var query = new Query() { Connection = connection })
                  {
                        query.AddFields("Name", "IsDefault", "OrgUnitLink_Category", "OrgUnitLink_RecID");

                        // Select from Bradalin_AuthenticationProvider
                        query.AddTable("Bradalin_AuthenticationProvider");
                        string[] ssoProviderTypes = new string[]
                              {
                                    ExternalAuthenticationType.ExternalName.ToString(),
                                    ExternalAuthenticationType.Kerberos.ToString(),
                                    ExternalAuthenticationType.SAML.ToString(),
                                    ExternalAuthenticationType.OpenIdConnect.ToString()
                              };

                        query.AddWhere(r => SQLFunctions.In(r.tf[AuthenticationProviderType], ssoProviderTypes));
                        query.AddWhere(r => r.tf[DisabledFieldName] == null || r.tf[DisabledFieldName] == false);

                        query.AddOrderBy(r => r.tf["SortOrder"]);


                        var providers = query.Select(r => new MSPAuthenticationProvider()
                        {
                              Name = r.tf["Name"].GetString(),
                              IsDefault = r.tf["IsDefault"].FetchBool() ?? false,
                              OrgUnitLink_Category = r.tf["OrgUnitLink_Category"].GetString(),
                              OrgUnitLink_RecID = r.tf["OrgUnitLink_RecID"].GetString()
                        }).ToArray();

                        // Fetches the RecIds of organizational units flagged as primary MSP tenant
                        // whose VanityURL equals tenantId.
                        var mspOrgUnits = GetOrganizationRecId(connection, tenantId);
                        if (mspOrgUnits == null)
                        {
                              return providers.ToDictionary(x => x.Name, y => y.IsDefault);
                        }

                        // Example: with unit RecId "A" returned, a provider linked to "A" and a
                        // provider with an empty link are kept, while a provider linked to "B" is
                        // dropped.
                        return providers.Where(x => mspOrgUnits.Contains(x.OrgUnitLink_RecID) || string.IsNullOrEmpty(x.OrgUnitLink_RecID)).ToDictionary(x => x.Name, y => y.IsDefault);
                  }
            }

            /// <summary>
            /// Returns the RecIds of units that are both MSP and primary MSP and whose VanityURL
            /// equals the given tenant id. There may be zero, one or several.
            /// </summary>
            private string[] GetOrganizationRecId(IConnection connection, string tenantId)
            {
                  using (var query = new Query() { Connection = connection })
                  {
                        query.AddFields("RecId");

                        // Select from OrganizationalUnit
                        query.AddTable("OrganizationalUnit");
                        // All three conditions must hold, so a unit marked MSP but not primary is
                        // not included.
                        query.AddWhere(r => r.tf["IsMSPTenant"] == true && r.tf["IsPrimaryMSPTenant"] == true && r.tf["VanityURL"] == tenantId);

                        return query.Select(r => new string(r.tf["RecId"].GetString().ToCharArray())).ToArray();
                  }
            }

            /// <summary>
            /// Checks the password against the stored internal password and then the temporary
            /// password. On a regular match it may upgrade the stored hash to SHA512. It returns
            /// null when internal authentication does not apply or neither password matches.
            /// </summary>
            private AuthResult AuthenticateInternal(
                  string userName,
                  string password,
                  DataLayer.ConnectionParams connParams,
                  LoginInformation loginInformation,
                  bool inplaceLdapAuth,
                  IAccountLockingTenantData accountLockingTenantData,
                  ISessionContext context)
            {
                  // TryInternalAuth is decided by LoginInformation; users without it never match
                  // internally.
                  if (loginInformation.TryInternalAuth)
                  {
                        // An empty password is rejected outright only when the user has no
                        // external logins. Otherwise it still goes through the comparisons below.
                        if (String.IsNullOrEmpty(password) && loginInformation.ExternalLogins.Count == 0)
                              return null;
                        // PasswordField compares the plain password against the stored salted hash
                        // value.
                        if ((new PasswordField(loginInformation.InternalPassword).IsEqual(password)))
                        {
                              // InternalPasswordExpiration is DateTime.MaxValue when no maximum
                              // age applies, so this throws only for a computed, passed expiry.
                              if (DateTime.Now > loginInformation.InternalPasswordExpiration)
                              {
                                    ThrowSoapTypedDetailedException(S._S("Authorize: Password is expired!", context.GetHttpContext().Request), "DataLayer.Security.PasswordExpiredException, DataLayer");
                              }
                              string loginIdField;

                              // in this case we should upgrade the password hash from SHA1 to SHA512
                              // this only happens once, so we should not see a lot of updates/inserts
                              var algo = TenantUtility.GetPasswordHashAlgorithm(connParams.TenantId, "Bradalin_CompositeContract_Identity");
                              PasswordHash initialHash;
                              PasswordHash.TryCreate(loginInformation.InternalPassword, out initialHash);
                              // Once the stored hash is SHA512 this condition is false, so a
                              // user's hash is rewritten at most once per algorithm change.
                              if ((algo == PasswordHashAlgorithm.SHA512) && (initialHash.Algorithm != PasswordHashAlgorithm.SHA512))
                              {
                                    using (var conn = new Connection(connParams, Connection.State.Open))
                                    {
                                          IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(conn);
                                          string internalPasswordFieldName;
                                          // Both branches use the same login column; only the
                                          // password column differs between the identity table and
                                          // the profile table.
                                          if (identityStoreInfo.StoreExists)
                                          {
                                                loginIdField = LoginIDFieldName;
                                                internalPasswordFieldName = "Password"; // Identity store does not have specialized passwd field name, so use equivalent value from profile.
                                          }
                                          else
                                          {
                                                loginIdField = LoginIDFieldName;
                                                internalPasswordFieldName = InternalPasswdFieldName;
                                          }

                                          // The history depth from the policy controls whether the
                                          // new hash is added to the password history.
                                          var passwordPolicy = Password.PasswordPolicy.ReadFromDB(conn);
                                          //check if history of passwords is enabled
                                          UserPasswordHistory passwordHistory = new UserPasswordHistory(loginInformation.LoginId, passwordPolicy.HistoryDepth);

                                          // Targets whichever table the identity store names. The
                                          // WHERE clause below limits the update to this user's
                                          // LoginID.
                                          var update = new Update(identityStoreInfo.IdentityStoreTableName);
                                          // The password update, the history insert and the
                                          // history cleanup share this transaction, so a failed
                                          // history insert rolls back the hash change too.
                                          var trans = conn.StartTransaction();
                                          // update the profile or ExternalStore table because of the new SHA512 password hash
                                          string saltedNewPassword = PasswordField.CreateSaltedPassword(PasswordHashAlgorithm.SHA512, password);
                                          update.Connection = conn;
                                          update.SetValue(internalPasswordFieldName, saltedNewPassword);
                                          update.SetValue(InternalPwdDateTimeFieldName, DateTime.Now.Date);
                                          update.AddWhere(r => r.tf[loginIdField] == loginInformation.LoginId);
                                          bool isSaveHistory = true;
                                          // The history and commit steps run only when exactly one
                                          // row was updated.
                                          if (update.Execute() == 1)
                                          {
                                                if (passwordPolicy.HistoryDepth > 0)
                                                {
                                                      if (passwordHistory.AddCurrentPasswordToHistory(conn, saltedNewPassword) == 1)
                                                      {
                                                            isSaveHistory = true;
                                                      }
                                                      else
                                                      {
                                                            isSaveHistory = false;
                                                      }
                                                }
                                                // Cleanup runs before the commit decision, so it is
                                                // part of the same transaction and is rolled back
                                                // with it on failure.
                                                passwordHistory.CleanupPasswordHistory(conn);
                                                // isSaveHistory stays true when HistoryDepth is 0,
                                                // so the upgrade commits without a history row.
                                                if (isSaveHistory)
                                                {
                                                      trans.Commit();
                                                }
                                                else
                                                {
                                                      trans.Rollback();
                                                      throw new PasswordPolicyException(S._E("Something went wrong in security upgrade. Please retry after few minutes"));
                                                }
                                          }
                                    }
                              }
                              // Returned whether or not the upgrade ran, because the password
                              // itself already matched.
                              return new AuthResult() { LoginID = loginInformation.LoginId, TempPassword = false };
                        }
                        else if (PasswordField.CompareSaltedPassword(loginInformation.TempInternalPassword, password))
                        {
                              // TempPasswordExpiration is the temporary password's stored datetime
                              // plus 3 days, or DateTime.MaxValue when none is stored.
                              if (loginInformation.TempPasswordExpiration < DateTime.Now)
                              {
                                    ThrowSoapDetailedException(S._S("Authorize: Temp Password is expired! Make request for another one", context.GetHttpContext().Request));
                              }

                              // TempPassword = true lets the caller tell a temporary-password
                              // login apart from a regular one.
                              return new AuthResult() { LoginID = loginInformation.LoginId, TempPassword = true };
                        }
                  }
                  return null;
            }

            /// <summary>
            /// Validates a biometric token against the token stored for the device. The
            /// password-expiry check also applies. On either kind of expiry the device's token is
            /// revoked before the exception is thrown.
            /// </summary>
            private AuthResult AuthenticateInternalBioMetric(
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
                        // An empty supplied token never matches, even if the stored token is also
                        // empty.
                        if (String.IsNullOrEmpty(bioMetricToken))
                              return null;
                        var configurationAPI = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
                        var encryptionKey = configurationAPI.GetEncryptionKey(tenantId);
                        // The supplied token must equal the stored token exactly, with both still
                        // in encrypted form. Decryption happens only after that match.
                        if (loginInformation.BioMetricToken == bioMetricToken)
                        {
                              // The decrypted token is a '$'-separated string. The code relies on
                              // at least three parts and on the third part being a tick count.
                              bioMetricToken = configurationAPI.Decrypt(bioMetricToken, tenantId);

                              // long.Parse throws if that part is not an integer. The exception
                              // escapes to AuthenticateBioMetricUser, which rethrows it.
                              long biomTokenExpiration = long.Parse((bioMetricToken.Split(new char[] { '$' }))[2]);
                              // Example: if the third field is 1000 ticks below
                              // DateTime.Now.Ticks, the token is treated as expired and revoked.
                              if (DateTime.Now.Ticks > biomTokenExpiration)
                              {
                                    RevokeBioMetricToken(configurationAPI.Encrypt(DeviceId, tenantId), connection);
                                    ThrowSoapTypedDetailedException(S._S("Authorize: BioMetricToken is expired!", context.GetHttpContext().Request), "DataLayer.Security.BioMetricTokenExpiredException, DataLayer");
                              }

                              // A user whose password has aged out cannot keep logging in with a
                              // biometric token; the token is revoked first.
                              if (DateTime.Now > loginInformation.InternalPasswordExpiration)
                              {
                                    RevokeBioMetricToken(configurationAPI.Encrypt(DeviceId, tenantId), connection);
                                    ThrowSoapTypedDetailedException(S._S("Authorize: Password is expired!", context.GetHttpContext().Request), "DataLayer.Security.PasswordExpiredException, DataLayer");
                              }

                              // Returned as a non-temporary login with the login id loaded from
                              // the store, not with the supplied userName.
                              return new AuthResult() { LoginID = loginInformation.LoginId, TempPassword = false };
                        }
                  }
                  return null;
            }

            /// <summary>
            /// Builds an SSO result listing the user's external logins for the caller to pursue. It
            /// does not check credentials, and it returns null when the user has no external
            /// logins.
            /// </summary>
            private static AuthResult AuthenticateExternal(
                  string userName,
                  string password,
                  DataLayer.ConnectionParams connParams,
                  LoginInformation loginInformation,
                  bool inplaceLdapAuth,
                  IAccountLockingTenantData accountLockingTenantData,
                  ISessionContext context)
            {
                  // The loop body always returns or throws on its first pass, so only the login at
                  // index 0 decides the outcome and the list built below starts at index 0.
                  for (int externalLoginsIndex = 0; externalLoginsIndex < loginInformation.ExternalLogins.Count; externalLoginsIndex++)
                  {
                        SsoLoginInfoExt externalLoginInfo = loginInformation.ExternalLogins[externalLoginsIndex];
                        string username = externalLoginInfo.AuthInfo.LoginId;
                        // The first login being LDAP with in-place LDAP requested, or of
                        // UsernamePassword type, throws NotImplementedException. AuthenticateUser
                        // records it as firstException.
                        if (((externalLoginInfo.ProviderType == ExternalAuthenticationType.LDAP) & inplaceLdapAuth) || (externalLoginInfo.ProviderType == ExternalAuthenticationType.UsernamePassword))
                        {
                              throw new NotImplementedException("In-place LDAP auth");
                        }

                        var externalLogins = loginInformation.ExternalLogins;
                        AuthResult authResult = new AuthResult();

                        // The array length is Count minus the start index. Example: 3 logins and
                        // index 0 give an array of 3 holding every login's AuthInfo in list order.
                        var ssoAuthInfo = new SsoLogin[externalLogins.Count - externalLoginsIndex];
                        for (int ssoLoginIndex = externalLoginsIndex; ssoLoginIndex < externalLogins.Count; ssoLoginIndex++)
                        {
                              ssoAuthInfo[ssoLoginIndex - externalLoginsIndex] = externalLogins[ssoLoginIndex].AuthInfo;
                              if (externalLogins[ssoLoginIndex].ProviderType == ExternalAuthenticationType.LDAP)
                              {
                                    authResult.IsSsoLdap = true;
                              }
                        }

                        authResult.SsoAuthInfo = ssoAuthInfo;

                        // IsSsoLdap is true if any listed login has the LDAP provider type;
                        // LoginID is left unset.
                        return authResult;
                  }

                  // Reached only when ExternalLogins is empty.
                  return null;
            }

            /// <summary>
            /// Changes the current session user's password through a fixed sequence of checks, each
            /// of which throws or returns before any write: minimum age, old/new/confirm
            /// validation, policy requirements, then history uniqueness. The write and history
            /// insert share one transaction, and every attempt that gets past these checks is
            /// recorded as a security event.
            /// </summary>
            public ChangePasswordResult ChangePassword(
                  string oldPassword,
                  string newPassword,
                  string confirm,
                  PasswordHashAlgorithm algorithm,
                  ISessionContext context,
                  IExecuteAction executeAction)
            {
                  // The login comes from the session, so only the signed-in user's password can be
                  // changed here.
                  string login = context.LoginID();

                  // The policy is read once and reused for the age, requirement and history
                  // checks.
                  Password.PasswordPolicy passwordPolicy = Password.PasswordPolicy.ReadFromDB(context);

                  //check age
                  using (IConnection conn = new Connection(context))
                  {
                        // A minimum age of 0 always passes; otherwise the last change must be at
                        // least that many days old.
                        if (!CheckForMinimumPasswordAgeCondition(login, passwordPolicy.MinimumPasswordAge, conn))
                        {
                              throw new PasswordPolicyException(S._E("Password can be changed only after Minimum Password Age Period. Contact Administrator to reset password", context.GetHttpContext().Request));
                        }
                  }

                  //check old, new and confirm
                  ChangePasswordResult result = AuthenticationCommon.ValidatePassword(oldPassword, newPassword, confirm);
                  // Validation failures are returned as a result code rather than thrown, and no
                  // security event is written for them.
                  if (result != ChangePasswordResult.Ok)
                  {
                        return result;
                  }

                  //check if new one meets the requirements
                  if (!passwordPolicy.DoesPasswordMeetRequirements(newPassword)) //exception for not meeting one of the requirements              
                  {
                        throw new PasswordPolicyException(S._E(context.GetHttpContext().Request, "{0}", passwordPolicy.GetErrorMessage(newPassword)));
                  }

                  // Unknown remains the result if the old password does not match or the update
                  // does not affect exactly one row.
                  result = ChangePasswordResult.Unknown;

                  //check if history of passwords is enabled
                  UserPasswordHistory passwordHistory = new UserPasswordHistory(login, passwordPolicy.HistoryDepth);
                  //check if new password is not in history and return error if it is.
                  using (IConnection conn = new Connection(context))
                  {
                        // Compares the new password with the last HistoryDepth stored passwords.
                        if (!passwordHistory.IsPasswordUniqueToPasswordHistory(conn, newPassword))
                        {
                              throw new PasswordPolicyException(S._E(context.GetHttpContext().Request, "Invalid Password. The password you enter cannot be the same as the last {0} passwords.", passwordPolicy.HistoryDepth));
                        }
                  }


                  // Chooses the table and password column to update, the same way as in
                  // AuthenticateInternal.
                  IdentityStoreInfo identityStoreInfo = new IdentityStore(context).IdentitystoreInfo;

                  using (Query q = new Query())
                  {
                        q.AddTable(identityStoreInfo.IdentityStoreTableName);
                        string loginIdField;
                        string internalPasswdField;
                        if (identityStoreInfo.StoreExists)
                        {
                              loginIdField = LoginIDFieldName;
                              internalPasswdField = "Password";
                        }
                        else
                        {
                              loginIdField = LoginIDFieldName;
                              internalPasswdField = InternalPasswdFieldName;
                        }
                        q.AddField(internalPasswdField);
                        q.AddField("RecId");
                        q.AddWhere(r => r.tf[loginIdField] == login);

                        string oldPasswordResult = null;
                        int recordCount = 0;
                        using (var connection = new Connection(context))
                        {
                              q.Connection = connection;
                              // Reads every row for the login so that duplicates throw before any
                              // update is made.
                              foreach (Record r in q)
                              {
                                    // recordCount++ is tested before the increment, so the first
                                    // row passes and the second throws.
                                    if (recordCount++ > 0)
                                          throw new PasswordPolicyException(S._E(context.GetHttpContext().Request, "Multiple user records for login ID {0}.", login));

                                    // The old password is verified here and not earlier, so a
                                    // wrong old password leaves the result at Unknown without
                                    // throwing.
                                    if ((new PasswordField((string)r.tf[internalPasswdField])).IsEqual(oldPassword))
                                    {
                                          oldPasswordResult = login;
                                    }
                              }

                              // oldPasswordResult is set only by a verified old password, so the
                              // update never runs without one.
                              if (oldPasswordResult != null) //only if this is really an existing and currently active user                   
                              {
                                    using (Update up = new Update(identityStoreInfo.IdentityStoreTableName))
                                    {
                                          // The update and the history insert commit or roll back
                                          // together.
                                          var trans = connection.StartTransaction();

                                          string saltedNewPassword = PasswordField.CreateSaltedPassword(algorithm, newPassword);
                                          up.Connection = q.Connection;
                                          up.SetValue(internalPasswdField, saltedNewPassword);
                                          up.SetValue(InternalPwdDateTimeFieldName, DateTime.Now.Date);
                                          up.AddWhere(r => r.tf[loginIdField] == login);
                                          // With HistoryDepth above 0 the result becomes Ok only
                                          // when the history insert added exactly one row; with
                                          // HistoryDepth 0 it is Ok directly.
                                          if (up.Execute() == 1)
                                          {
                                                if (passwordPolicy.HistoryDepth > 0)
                                                {
                                                      if (passwordHistory.AddCurrentPasswordToHistory(q.Connection, saltedNewPassword) == 1)
                                                      {
                                                            result = ChangePasswordResult.Ok;
                                                      }
                                                }
                                                else
                                                {
                                                      result = ChangePasswordResult.Ok;
                                                }
                                                // Cleanup runs inside the transaction before commit
                                                // or rollback.
                                                passwordHistory.CleanupPasswordHistory(q.Connection);
                                                if (result == ChangePasswordResult.Ok)
                                                {
                                                      trans.Commit();
                                                }
                                                else
                                                {
                                                      trans.Rollback();
                                                      throw new PasswordPolicyException(S._E("Something went wrong. Please retry after few minutes", context.GetHttpContext().Request));
                                                }
                                          }
                                    }
                              }
                        }
                  }

                  // Logged for every attempt that reaches this point, including Unknown results,
                  // with the result name in the message.
                  using (var securityEvent = new SecurityHistory.AuthorizedSecurityEvent(context, SecurityHistory.SecurityEventType.ChangePassword))
                  {
                        securityEvent.Message = S._S(context.GetHttpContext().Request, "Change password attempt with result \"{0}\".", result);
                        SecurityHistory.SecurityTrace.Instance.TraceEvent(securityEvent);
                  }
                  // Ok only after a committed update; Unknown when the old password did not match
                  // or no single row was updated.
                  return result;
            }

            #endregion

            /// <summary>
            /// Loads one user's authentication data from joined rows: user columns repeat on every
            /// row, with one row per external login. The first row builds the LoginInformation and
            /// each row may add an external login. The method returns null when no row qualifies or
            /// the user is neither internal nor external.
            /// </summary>
            internal LoginInformation GetLoginInformation(
                  string loginId,
                  bool isExternalLoginSupplied,
                  string ldapConnectionString,
                  string desiredPrimaryEmail,
                  AccountLockingConfiguration accountLockingConfiguration,
                  IConnection connection)
            {
                  // Stays null if there are no rows or the first row has both the internal and the
                  // external flag false.
                  LoginInformation result = null;

                  // ExternalLogins structure will be compiled from records in Bradalin_ExternalLogin table.
                  // As well as external logins registered for all SaaS profiles, it will also include any ldap-auth associated
                  // with an on-prem login. In that last case ldapConnectionString will not be null!

                  List<SsoLoginInfoExt> externalLogins = new List<SsoLoginInfoExt>();

                  // These values are captured from the first row and reused while later rows are
                  // processed.
                  string userRecId = null;
                  string userLastExternalLoginId = null;
                  bool isExternalAuthUser = false;
                  bool recordIsFirst = true;

                  // Use Identity store if one exists, else use Profiles.
                  IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);

                  // The Bradalin_CompositeContract_Identity table is used when it exists, otherwise
                  // the profile table. The two queries expose differently named columns, which the
                  // field names below map.
                  using (var query = (identityStoreInfo.StoreExists
                                            ? GetIdentityLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection)
                                            : GetLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection)))
                  {
                        // The connection is set again here, so the query runs on the caller's
                        // connection.
                        query.Connection = connection; // Overwrites any settings that come in from GetLoginListQuery().


                        string isDisabledField;
                        string isInternalField;
                        string isImportedField;
                        string userRecIdField;
                        string userLastExternalLoginField;
                        string loginIdField;
                        string internalPwdDatetimeField;
                        string passwordExpirationField;
                        string tempPwdDatetimeField;
                        string internalPasswdField;
                        string tempInternalPasswdField;
                        string primaryEmailField;

                        // Maps logical columns to the names each query exposes; only the disabled,
                        // internal, imported, RecId and password columns differ between the two
                        // stores.
                        if (identityStoreInfo.StoreExists)
                        {
                              isDisabledField = "store.IsDisabled";
                              isInternalField = "IsInternal";
                              isImportedField = "IsImported";
                              userRecIdField = "store.RecId";
                              userLastExternalLoginField = UserLastExternalLoginIdFieldName;
                              loginIdField = LoginIDFieldName;
                              internalPwdDatetimeField = InternalPwdDateTimeFieldName;
                              passwordExpirationField = PasswordExpirationFieldName;
                              tempPwdDatetimeField = TempPasswdDatetimeFieldName;
                              internalPasswdField = "Password"; // Identity store does not have specialized passwd field name, so use equivalent value from profile.
                              tempInternalPasswdField = TempInternalPasswdFieldName;
                              primaryEmailField = PrimaryEmailFieldName;
                        }
                        else
                        {
                              isDisabledField = "u.Disabled";
                              isInternalField = IsInternalFieldName;
                              isImportedField = IsExternalFieldName;
                              userRecIdField = UserRecIdFieldName;
                              userLastExternalLoginField = UserLastExternalLoginIdFieldName;
                              loginIdField = LoginIDFieldName;
                              internalPwdDatetimeField = InternalPwdDateTimeFieldName;
                              passwordExpirationField = PasswordExpirationFieldName;
                              tempPwdDatetimeField = TempPasswdDatetimeFieldName;
                              internalPasswdField = InternalPasswdFieldName;
                              tempInternalPasswdField = TempInternalPasswdFieldName;
                              primaryEmailField = PrimaryEmailFieldName;
                        }

                        // Rows are ordered by provider SortOrder, so external logins are added in
                        // that order, apart from the front insertion below.
                        foreach (Record r in query)
                        {
                              // User-level columns are read from the first row only, because they
                              // are the same on every joined row.
                              if (recordIsFirst)
                              {
                                    // A disabled user throws at once; a null disabled flag counts
                                    // as enabled.
                                    if ((r.tf[isDisabledField].FetchBool() ?? false))
                                          ThrowSoapDetailedException(AuthentificationUserDisabledException.USER_IS_CURRENTLY_DISABLED);

                                    bool isInternalAuth = (r.tf[isInternalField].FetchBool() ?? false);
                                    isExternalAuthUser = (r.tf[isImportedField].FetchBool() ?? false);

                                    userRecId = r.tf[userRecIdField].GetString();
                                    userLastExternalLoginId = r.tf[userLastExternalLoginField].GetString();

                                    DateTime passwordExpiration = DateTime.MaxValue;
                                    // An expiry is computed only when a password-set datetime
                                    // exists and the PasswordExpiration flag is not true.
                                    // Otherwise the password never expires (DateTime.MaxValue).
                                    if ((!r.tf[internalPwdDatetimeField].IsNull()) && !(r.tf[passwordExpirationField].FetchBool() ?? false))
                                    {
                                          // The maximum age comes from the policy; 0 or less also
                                          // leaves DateTime.MaxValue.
                                          var passwordPolicy = Password.PasswordPolicy.ReadFromDB(connection);
                                          if (passwordPolicy.MaximumPasswordAge > 0)
                                          {
                                                // Example: a password set on day 0 with
                                                // MaximumPasswordAge 90 expires on day 90.
                                                passwordExpiration = r.tf[internalPwdDatetimeField].FetchDateTime().Value;
                                                passwordExpiration = passwordExpiration.AddDays(passwordPolicy.MaximumPasswordAge);
                                          }
                                    }
                                    DateTime tempPasswordExpiration = DateTime.MaxValue;
                                    if (!r.tf[tempPwdDatetimeField].IsNull())
                                    {
                                          // Temporary passwords expire 3 days after their stored
                                          // datetime, for example a stored value of day 5 at 09:00
                                          // expires on day 8 at 09:00.
                                          tempPasswordExpiration = r.tf[tempPwdDatetimeField].FetchDateTime().Value.AddDays(3);
                                    }

                                    // The internal flag wins when both flags are set; the
                                    // external-only constructor is used only when internal auth is
                                    // off.
                                    if (isInternalAuth)
                                    {
                                          result = new LoginInformation(
                                                userRecId,
                                                (string)r.tf[internalPasswdField],
                                                (string)r.tf[tempInternalPasswdField],
                                                passwordExpiration,
                                                tempPasswordExpiration,
                                                externalLogins,
                                                (string)r.tf[loginIdField],
                                                isExternalAuthUser);
                                    }
                                    else if (isExternalAuthUser)
                                    {
                                          // External-only users get a LoginInformation without
                                          // password data.
                                          result = new LoginInformation(
                                                userRecId,
                                                externalLogins,
                                                (string)r.tf[loginIdField]);
                                    }

                                    if (!String.IsNullOrEmpty(desiredPrimaryEmail) && result != null)
                                    {
                                          result.PrimaryEmail = r.tf[primaryEmailField].GetString();
                                    }

                                    // Lock columns are read only when locking is enabled, because
                                    // only then do the queries select them. Enum.Parse throws for
                                    // a stored lock type name that LockType does not define.
                                    if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled && result != null)
                                    {
                                          string lockType = r.tf["LockType"].GetString();
                                          result.LockType = String.IsNullOrEmpty(lockType) ? LockType.None : (LockType)Enum.Parse(typeof(LockType), lockType);
                                          result.LockDate = r.tf["LockDate"].FetchDateTime();
                                          result.LogonAttemptsCount = Convert.ToInt32(r.tf["LoginAttemptCount"].GetValue());
                                    }
                              }

                              // External logins are collected only for users whose imported or
                              // external flag is set.
                              if (isExternalAuthUser)
                              {
                                    // Fill ExternalLogins structure from authentication joins.

                                    if (r.tf[ExternalLoginIdName].IsNull() == false)
                                    {
                                          string externalLoginId = r.tf[ExternalLoginIdName].GetString();
                                          // The last-used external login is moved to position 0,
                                          // which is the login AuthenticateExternal examines.
                                          bool insertAtFront = (externalLoginId == userLastExternalLoginId);
                                          ExternalAuthenticationType authProviderType = ExternalAuthenticationTypeUtils.ParseProviderType(r.tf[AuthenticationProviderType].GetString());
                                          // The provider name becomes the server name of the
                                          // login; ParseProviderType turns the stored text into
                                          // ExternalAuthenticationType.
                                          var loginInfo = new SsoLoginInfoExt(r.tf[ExternalLoginFieldName].GetString(), r.tf[ExternalServerNameFieldName].GetString(), authProviderType){RecId = externalLoginId };
                                          if (insertAtFront)
                                                externalLogins.Insert(0, loginInfo);
                                          else
                                                externalLogins.Add(loginInfo);
                                    }
                                    else if (!String.IsNullOrEmpty(ldapConnectionString) && recordIsFirst)
                                    {
                                          // Profile ewmployee has an external login id but no external login mapped forLDAP
                                          if (!r.tf[ExternalLoginIDOldFieldName].IsNull())
                                          {
                                                // Taken only on the first row, only for a row
                                                // without a linked external login, and only when an
                                                // LDAP connection string is supplied.
                                                // GetLoginInformation's callers in this class pass
                                                // null, so this branch is not reached from them.
                                                externalLogins.Add(new SsoLoginInfoExt(r.tf[ExternalLoginIDOldFieldName].GetString(), ldapConnectionString, ExternalAuthenticationType.UsernamePassword));
                                          }
                                    }
                              }

                              // Cleared after each row so the user-level block above runs once.
                              recordIsFirst = false;
                        }

                        // null when the query returned nothing.
                        return result;
                  }
            }

        /// <summary>
        /// Works like GetLoginInformation but builds a LoginInformation that carries the stored
        /// biometric token for the device and login. It reads no external logins and ignores
        /// ldapConnectionString.
        /// </summary>
        internal LoginInformation GetBioMetricLoginInformation(
            string tenantId,
            string loginId,
            bool isExternalLoginSupplied,
            string ldapConnectionString,
            string desiredPrimaryEmail,
            AccountLockingConfiguration accountLockingConfiguration,
            IConnection connection,
            string deviceId,
            string bioMetricToken)
        {
            LoginInformation result = null;

            bool recordIsFirst = true;

            // Use Identity store if one exists, else use Profiles.
            IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(connection);

            using (var query = (identityStoreInfo.StoreExists
                                      ? GetIdentityLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection)
                                      : GetLoginListQuery(loginId, isExternalLoginSupplied, desiredPrimaryEmail, accountLockingConfiguration, identityStoreInfo, connection)))
            {
                query.Connection = connection; // Overwrites any settings that come in from GetLoginListQuery().


                string isDisabledField;
                string userRecIdField;
                string userLastExternalLoginField;
                string loginIdField;
                string internalPwdDatetimeField;
                string passwordExpirationField;
                string tempPwdDatetimeField;
                string internalPasswdField;
                string tempInternalPasswdField;
                string primaryEmailField;

                if (identityStoreInfo.StoreExists)
                {
                    isDisabledField = "store.IsDisabled";
                    userRecIdField = "store.RecId";
                    userLastExternalLoginField = UserLastExternalLoginIdFieldName;
                    loginIdField = LoginIDFieldName;
                    internalPwdDatetimeField = InternalPwdDateTimeFieldName;
                    passwordExpirationField = PasswordExpirationFieldName;
                    tempPwdDatetimeField = TempPasswdDatetimeFieldName;
                    internalPasswdField = "Password"; // Identity store does not have specialized passwd field name, so use equivalent value from profile.
                    tempInternalPasswdField = TempInternalPasswdFieldName;
                    primaryEmailField = PrimaryEmailFieldName;
                }
                else
                {
                    isDisabledField = "u.Disabled";
                    userRecIdField = UserRecIdFieldName;
                    userLastExternalLoginField = UserLastExternalLoginIdFieldName;
                    loginIdField = LoginIDFieldName;
                    internalPwdDatetimeField = InternalPwdDateTimeFieldName;
                    passwordExpirationField = PasswordExpirationFieldName;
                    tempPwdDatetimeField = TempPasswdDatetimeFieldName;
                    internalPasswdField = InternalPasswdFieldName;
                    tempInternalPasswdField = TempInternalPasswdFieldName;
                    primaryEmailField = PrimaryEmailFieldName;
                }

                // The device id is encrypted before lookup because the registration table is
                // matched on the encrypted value. A null token means no registration for this
                // device and login.
                string tokenVal =  GetBioMetricTokenForLogin(DataLayer.EncryptedConfiguration.EncryptionController.Instance.Encrypt(deviceId, tenantId), loginId, connection);

                foreach (Record r in query)
                {
                    // As in GetLoginInformation, user-level columns are read from the first row
                    // only.
                    if (recordIsFirst)
                    {
                        if ((r.tf[isDisabledField].FetchBool() ?? false))

                            ThrowSoapDetailedException(AuthentificationUserDisabledException.USER_IS_CURRENTLY_DISABLED);

                        string userRecId = r.tf[userRecIdField].GetString();
                        r.tf[userLastExternalLoginField].GetString();

                        DateTime passwordExpiration = DateTime.MaxValue;
                        if ((!r.tf[internalPwdDatetimeField].IsNull()) && !(r.tf[passwordExpirationField].FetchBool() ?? false))
                        {
                            var passwordPolicy = Password.PasswordPolicy.ReadFromDB(connection);
                            if (passwordPolicy.MaximumPasswordAge > 0)
                            {
                                passwordExpiration = r.tf[internalPwdDatetimeField].FetchDateTime().Value;
                                passwordExpiration = passwordExpiration.AddDays(passwordPolicy.MaximumPasswordAge);
                            }
                        }
                        DateTime tempPasswordExpiration = DateTime.MaxValue;
                        if (!r.tf[tempPwdDatetimeField].IsNull())
                        {
                            tempPasswordExpiration = r.tf[tempPwdDatetimeField].FetchDateTime().Value.AddDays(3);
                        }

                        // Unlike GetLoginInformation, the result is created regardless of the
                        // internal or imported flags, so any enabled row yields a
                        // LoginInformation.
                        result = new LoginInformation(
                            userRecId,
                            (string)r.tf[internalPasswdField],
                            (string)r.tf[tempInternalPasswdField],
                            passwordExpiration,
                            tempPasswordExpiration,
                            (string)r.tf[loginIdField],
                            tokenVal);

                        if (!String.IsNullOrEmpty(desiredPrimaryEmail) && result != null)
                        {
                            result.PrimaryEmail = r.tf[primaryEmailField].GetString();
                        }

                        // Lock columns exist in the query only when locking is enabled, matching
                        // this condition.
                        if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled)
                        {
                            string lockType = r.tf["LockType"].GetString();
                            result.LockType = String.IsNullOrEmpty(lockType) ? LockType.None : (LockType)Enum.Parse(typeof(LockType), lockType);
                            result.LockDate = r.tf["LockDate"].FetchDateTime();
                            result.LogonAttemptsCount = Convert.ToInt32(r.tf["LoginAttemptCount"].GetValue());
                        }
                    }

                    recordIsFirst = false;
                }

                return result;
            }
        }

            /// <summary>
            /// Returns the token stored for the first registration row with this device id, or null
            /// when there is none. The device id is matched as given, with no encryption applied
            /// here.
            /// </summary>
            public static string GetBioMetricToken(string deviceId, IConnection connection)
            {

                   string bioMetricToken = null;

                  using (var query = new Query() { Connection = connection })
                  {
                        query.AddTable("dallelix_MobileDeviceRegistration");
                        query.AddFields("dallelix_DeviceId");
                        query.AddFields("dallelix_BioMetricToken");
                        query.AddWhere(r => r.tf["dallelix_DeviceId"] == deviceId);

                        // Only the first row is read, so duplicate device ids return whichever row
                        // the database yields first.
                        foreach (var r in query)
                        {
                              bioMetricToken = r.tf["dallelix_BioMetricToken"].FetchString();
                              break;
                        }

                        if (bioMetricToken == null)
                        {
                              return null;
                        }

                        return bioMetricToken;

                  }
            }

            /// <summary>
            /// Returns the token of the first registration matching both device id and login id, or
            /// null. The caller passes an already encrypted device id.
            /// </summary>
            internal static string GetBioMetricTokenForLogin(string deviceId, string loginId, IConnection connection)
            {
                  using (var query = new Query() { Connection = connection })
                  {
                        query.AddTable("dallelix_MobileDeviceRegistration");
                        query.AddFields("dallelix_BioMetricToken");
                        query.AddWhere(r => r.tf["dallelix_DeviceId"] == deviceId && r.tf["dallelix_EmpID"] == loginId);

                        // Returns inside the loop on the first row; an empty result set falls
                        // through to null.
                        foreach (var r in query)
                        {
                              return r.tf["dallelix_BioMetricToken"].FetchString();
                        }

                        return null;
                  }
            }

            /// <summary>
            /// Encrypts the plain device id with the tenant's configuration service and returns the
            /// employee id of the first matching registration, or null.
            /// </summary>
            public static string GetLoginIdWithDeviceId(string deviceId, string tenantId, DataLayer.ConnectionParams connParams)
            {

                  string employeeId = null;
                  var configurationAPI = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
                  var confgService = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
                  var encryptionKey = configurationAPI.GetEncryptionKey(tenantId);
                  // The encrypted form must match how the device id is stored, otherwise no row is
                  // found.
                  deviceId = confgService.Encrypt(deviceId, tenantId);
                  using (var connection = new Connection(connParams, Connection.State.Open))
                  using (var query = new Query() { Connection = connection })
                  {
                        query.AddTable("dallelix_MobileDeviceRegistration");
                        query.AddFields("dallelix_EmpID");
                        query.AddWhere(r => r.tf["dallelix_DeviceId"] == deviceId);

                        // Only the first match is used.
                        foreach (var r in query)
                        {
                              employeeId = r.tf["dallelix_EmpID"].FetchString();
                              break;
                        }

                        if (employeeId == null)
                        {
                              return null;
                        }

                        return employeeId;

                  }
            }

            /// <summary>
            /// Clears the token on every registration row with this device id, so the next
            /// biometric login for that device fails the token match. The caller must pass the
            /// device id in its stored, encrypted form.
            /// </summary>
            public static void RevokeBioMetricToken(string deviceId, IConnection connection)
            {

                  using (var update = new Update("dallelix_MobileDeviceRegistration") { Connection = connection })
                  {
                        // Matches on device id only, so the token is cleared for all logins
                        // registered on that device.
                        update.AddWhere(r => r.tf["dallelix_DeviceId"] == deviceId);
                        update.SetValue("dallelix_BioMetricToken", null);
                        update.Execute();
                  }

            }

            /// <summary>
            /// Builds the user lookup on the profile-style table aliased "u". Non-terminated
            /// profiles are joined to their external logins and providers, and columns are aliased
            /// to the names GetLoginInformation reads. The connection argument is unused; callers
            /// set it on the returned query.
            /// </summary>
            private static Query GetLoginListQuery(
                  string loginId,
                  bool isExternalLogin,
                  string primaryEmail,
                  AccountLockingConfiguration accountLockingConfiguration,
                  IdentityStoreInfo identityStoreInfo,
                  IConnection connection)
            {
                  var query = new Query();

                  // The table name comes from the identity store info, which the caller uses here
                  // only when no separate identity store exists.
                  var tableProfile = new Table(identityStoreInfo.IdentityStoreTableName, "u");
                  query.AddTable(tableProfile);
                  query.AddFields(LoginIDFieldName, IsInternalFieldName, InternalPasswdFieldName,
                        InternalPwdDateTimeFieldName, IsExternalFieldName, ExternalLoginIDOldFieldName, "u.Disabled",
                        TempInternalPasswdFieldName, TempPasswdDatetimeFieldName, PasswordExpirationFieldName);

                  // Locking columns are added only when locking is enabled, and
                  // GetLoginInformation reads them under the same condition.
                  if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled)
                  {
                        query.AddFields(identityStoreInfo.LockTypeFieldName, identityStoreInfo.LoginAttemptCountFieldName, identityStoreInfo.LockDateFieldName);
                  }

                  if (!String.IsNullOrEmpty(primaryEmail))
                  {
                        query.AddField(PrimaryEmailFieldName);
                  }
                  // For an internal login id the user is matched by LoginID; for an external id
                  // the match is on the external login table below.
                  if (!isExternalLogin)
                  {
                        query.AddWhere(r => r.tf[LoginIDFieldName] == loginId);
                  }
                  // The inner join to ProfileEmployeeStatus drops profiles with no valid status
                  // link, and the WHERE clause drops terminated ones.
                  var tableProfileEmpStatus = new Table("ProfileEmployeeStatus", "ps");
                  query.AddJoin("u", tableProfileEmpStatus, QueryJoinKind.Inner, r => r.tf["u.Status_Valid"] == r.tf["ps.RecId"]);
                  query.AddWhere(r => r.tf["ps.ProfileStatus"] != "Terminated");

                  // Left outer join so that users without external logins still produce a row,
                  // with null external login columns.
                  var tableLogin = new Table("Bradalin_ExternalLogin", "el");
                  query.AddJoin("u", tableLogin, QueryJoinKind.LeftOuter, r => r.tf["u.RecId"] == r.tf["el.OwnerId"]);
                  query.AddField("u.RecId", UserRecIdFieldName);
                  query.AddField("u.LastExternalLoginId", UserLastExternalLoginIdFieldName);
                  query.AddField("el.Login", ExternalLoginFieldName);
                  query.AddField("el.RecId", ExternalLoginIdName);
                  // Example: an external lookup for "a@b" with primary email "a@b" returns rows
                  // where either the external login name or the profile's PrimaryEmail equals it.
                  if (isExternalLogin)
                  {
                        if (String.IsNullOrEmpty(primaryEmail))
                        {
                              query.AddWhere(r => r.tf["el.Login"] == loginId);
                        }
                        else
                        {
                              query.AddWhere(r => (r.tf["el.Login"] == loginId) || (r.tf["u.PrimaryEmail"] == primaryEmail));
                        }
                  }

                  var tableExternalLogin = new Table("Bradalin_AuthenticationProvider", "ap");
                  // External lookups also require an enabled provider; internal lookups join
                  // providers whether enabled or not.
                  if (isExternalLogin)
                  {
                        query.AddJoin("el", tableExternalLogin, QueryJoinKind.Inner,
                              r => (r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"]) &&
                                    ((r.tf["ap.Disabled"] == null) || (r.tf["ap.Disabled"] == false)));
                  }
                  else
                  {
                        query.AddJoin("el", tableExternalLogin, QueryJoinKind.Inner, r => r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"]);
                  }
                  query.AddField("ap.Name", ExternalServerNameFieldName);
                  query.AddField("ap.ProviderType", AuthenticationProviderType);
                  // Sorting by provider SortOrder sets the order in which GetLoginInformation adds
                  // external logins.
                  query.AddOrderBy(r => r.tf["ap.SortOrder"]);

                  return query;
            }

            /// <summary>
            /// Builds the same lookup as GetLoginListQuery on the composite identity table aliased
            /// "store", with that table's column names and no employee-status filter. The
            /// connection argument is unused here as well.
            /// </summary>
            private static Query GetIdentityLoginListQuery(
               string loginId,
               bool isExternalLogin,
               string primaryEmail,
               AccountLockingConfiguration accountLockingConfiguration,
               IdentityStoreInfo identityStoreInfo,
               IConnection connection)
            {
                  var query = new Query();

                  var tableProfile = new Table("Bradalin_CompositeContract_Identity", "store");
                  query.AddTable(tableProfile);
                  query.AddField("store.LoginID", LoginIDFieldName);
                  query.AddFields("IsInternal", "Password", InternalPwdDateTimeFieldName, "IsImported", "store.IsDisabled",
                        TempInternalPasswdFieldName, TempPasswdDatetimeFieldName, PasswordExpirationFieldName, "store.CompositeType", "store.RecId");

                  if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled)
                  {
                        query.AddFields("LockType", "LoginAttemptCount", "LockDate");
                  }

                  // Rows with IsDisabled equal to 1 are excluded in the query, so the disabled
                  // check in GetLoginInformation rarely fires for this store.
                  query.AddWhere(r => r.tf["store.IsDisabled"] != 1);

                  // The contact table is joined only when a primary email is wanted. The email OR
                  // condition below refers to "con", so it depends on this join being present.
                  if (!String.IsNullOrEmpty(primaryEmail))
                  {
                        var tableContact = new Table("Bradalin_CompositeContract_Contact", "con");
                        query.AddJoin("store", tableContact, QueryJoinKind.Inner, r => r.tf["store.RecId"] == r.tf["con.RecId"]);
                        query.AddField(PrimaryEmailFieldName);
                  }
                  if (!isExternalLogin)
                  {
                        query.AddWhere(r => r.tf["store.LoginID"] == loginId);
                  }

                  var tableLogin = new Table("Bradalin_ExternalLogin", "el");
                  // Left outer join so that users without external logins still return a row.
                  query.AddJoin("store", tableLogin, QueryJoinKind.LeftOuter, r => r.tf["store.RecId"] == r.tf["el.OwnerId"]);
                  query.AddField("store.Id", "id");
                  query.AddField("store.LastExternalLoginId", UserLastExternalLoginIdFieldName);
                  query.AddField("el.Login", ExternalLoginFieldName);
                  query.AddField("el.RecId", ExternalLoginIdName);
                  // As in the profile query, external lookups match the external login name,
                  // optionally OR the contact's primary email.
                  if (isExternalLogin)
                  {
                        if (String.IsNullOrEmpty(primaryEmail))
                        {
                              query.AddWhere(r => r.tf["el.Login"] == loginId);
                        }
                        else
                        {
                              query.AddWhere(r => (r.tf["el.Login"] == loginId) || (r.tf["con.PrimaryEmail"] == primaryEmail));
                        }
                  }

                  var tableExternalLogin = new Table("Bradalin_AuthenticationProvider", "ap");
                  // Only enabled providers qualify for external lookups; internal lookups accept
                  // any linked provider.
                  if (isExternalLogin)
                  {
                        query.AddJoin("el", tableExternalLogin, QueryJoinKind.Inner,
                              r => (r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"]) &&
                                    ((r.tf["ap.Disabled"] == null) || (r.tf["ap.Disabled"] == false)));
                  }
                  else
                  {
                        query.AddJoin("el", tableExternalLogin, QueryJoinKind.Inner, r => r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"]);
                  }
                  query.AddField("ap.Name", ExternalServerNameFieldName);
                  query.AddField("ap.ProviderType", AuthenticationProviderType);
                  query.AddOrderBy(r => r.tf["ap.SortOrder"]);

                  return query;
            }

            /// <summary>
            /// Links an external login to an employee under the named enabled provider and returns
            /// the new SsoLogin. It returns null when no enabled provider has that name or when the
            /// insert raises SaaSDbException.
            /// </summary>
            private SsoLogin AddExternalLogin(string employeeRecId, string providerName, string externalLoginId, IConnection connection, ISessionContext context)
            {
                  string authProviderRecId;
                  using (var query = new Query { Connection = connection })
                  {
                        query.AddField("RecId");
                        query.AddTable("Bradalin_AuthenticationProvider");
                        query.AddWhere(r => r.tf["Name"] == providerName);
                        query.AddWhere(r => (r.tf["Disabled"] == null) || (r.tf["Disabled"] == false));

                        string result = null;
                        // Only the first matching provider RecId is used if several enabled
                        // providers share the name.
                        foreach (Record r in query)
                        {
                              result = (string)r.tf["RecId"];
                              break;
                        }

                        // Returning null here makes GetSaaSAndExternalLogin report no match.
                        if (result == null)
                        {
                              return null;
                        }

                        authProviderRecId = result;
                  }

                  try
                  {
                        // The insert runs on the caller's connection, with no transaction started
                        // here.
                        using (var insert = new Insert("Bradalin_ExternalLogin") {Connection = connection})
                        {
                              // A new RecId is generated for the connection's application id.
                              insert.SetValue("RecId", ODB.NewGuid(connection.ApplicationID));
                              insert.SetValue("Login", externalLoginId);
                              insert.SetValue("OwnerId", employeeRecId);
                              insert.SetValue("AuthProvider_RecID", authProviderRecId);
                              insert.SetValue("AuthProvider_Category", "Bradalin_AuthenticationProvider");
                              insert.SetValue("CreatedBy", "System");
                              insert.SetValue("LastModBy", "System");
                              // One timestamp is reused so the created and last-modified values
                              // are identical on insert.
                              var now = DateTime.UtcNow;
                              insert.SetValue("CreatedDateTime", now);
                              insert.SetValue("LastModDateTime", now);
                              insert.Execute();
                        }

                        return new SsoLogin(externalLoginId, providerName);
                  }
                  catch (SaaSDbException sde)
                  {
                        // The database error is wrapped and logged instead of thrown, so the
                        // caller sees only a null result.
                        var ex = new AuthenticationSaaSException(S._E("AddExternalLogin: failed to add external login for emplyee '{0}', external login id '{1}', provider '{2}'", employeeRecId, externalLoginId, providerName), sde);
                        SsoErrorLog.Error("ConfigDB", ex);
                        return null;
                  }
            }

            /// <summary>
            /// Always throws the DataLayer SoapException; callers rely on it never returning.
            /// </summary>
            private void ThrowSoapDetailedException(string message)
            {
                  throw new DataLayer.Exceptions.SoapException(message);
            }
            /// <summary>
            /// Throws the same SoapException type as ThrowSoapDetailedException with the given
            /// message; typeName is not used.
            /// </summary>
            private void ThrowSoapTypedDetailedException(string message,string typeName)
            {
                  throw new DataLayer.Exceptions.SoapException(message);
            }

            /// <summary>
            /// Check if new login is possible against concurrent session license limits.
            /// </summary>
        public bool IsFurtherConcurrentSessionPossible(string LoginId, IConnection conn, bool? isUserNamed, bool? isUserPrivileged)
        {
            // internal user always gets session
            if (SecurityAdministration.IsInternalLoginId(LoginId))
                return true;
            // current number of sessions of the user, login/password pair of a session should be unique
            int numberOfUserActiveSessions = CountUserActiveSessions(conn, LoginId);
            // A user's first session is always allowed, before the configuration is even read.
            if (numberOfUserActiveSessions == 0)
            {
                // user does not have previous session, so let me open the first
                return true;
            }
            // Reads the three per-category limits; a value of 0 or less is treated below as no
            // limit for that category.
            ConcurrentSessionConfiguration concConfiguration = ConcurrentSessionController.ReadConcurrentSessionConfigurationFromDb(conn);
            // With all three limits unset or non-positive, additional sessions are never refused.
            if (concConfiguration.ConcSessionNamedUser <= 0 && concConfiguration.ConcSessionPrivilegedUser <= 0 && concConfiguration.ConcSessionNonPrivilegedUser <= 0)
            {
                // no limit configured, must always allow
                return true;
            }
            // A count under all three limits is allowed without finding the user's category.
            // Example: limits 3, 2 and 5 with 1 active session pass here; 2 sessions do not,
            // because 2 is not below 2.
            if (numberOfUserActiveSessions < concConfiguration.ConcSessionNamedUser && numberOfUserActiveSessions < concConfiguration.ConcSessionNonPrivilegedUser && numberOfUserActiveSessions < concConfiguration.ConcSessionPrivilegedUser)
            {
                return true;
            }

            // The categories are checked in order: named user first, then privileged, then
            // non-privileged. The first that applies decides.
            if (IsNamedUser(conn, LoginId, isUserNamed))
            {
                if (concConfiguration.ConcSessionNamedUser == 0 || numberOfUserActiveSessions < concConfiguration.ConcSessionNamedUser)
                {
                    return true;
                }
            }
            else if (IsPrivilegedUser(conn, LoginId, isUserPrivileged))
            {
                if (concConfiguration.ConcSessionPrivilegedUser == 0 || numberOfUserActiveSessions < concConfiguration.ConcSessionPrivilegedUser)
                {
                    return true;
                }
            }
            else
            {
                // Example: a non-privileged user with 2 sessions and limit 2 is refused, while the
                // same user with limit 0 is allowed.
                if (concConfiguration.ConcSessionNonPrivilegedUser == 0 || numberOfUserActiveSessions < concConfiguration.ConcSessionNonPrivilegedUser)
                {
                    return true;
                }
            }
            // The count has reached the limit for the user's category.
            return false;
        }

            /// <summary>
            /// Counts session-key rows for the login whose Expiration tick value is still in the
            /// future, meaning unexpired sessions.
            /// </summary>
            private int CountUserActiveSessions(IConnection conn, string LoginId)
            {
                  using (var query = new Query { Connection = conn })
                  {
                        // The NOLOCK hint is embedded in the table name, so the count reads
                        // without taking shared locks and may include uncommitted rows.
                        query.AddTable("Bradalin_ops_session_secondary_key WITH(NOLOCK)");

                        query.AddField("Count", r => SQLFunctions.Count(r));
                        query.AddWhere(r => r.tf["LoginId"] == LoginId);
                        // Expiration is compared as UTC ticks, so stored values must use the same
                        // unit.
                        query.AddWhere(r => r.tf["Expiration"] > DateTime.UtcNow.Ticks);

                        // The aggregate always returns one row; its value is converted through
                        // Int64 and then narrowed to int.
                        var count = query.First(r => (int)((IConvertible)r.tf[0].GetValue()).ToInt64(null));

                        return count;
                  }
            }

        /// <summary>
        /// A value supplied by the caller skips the database lookup.
        /// </summary>
        private bool IsNamedUser(IConnection connection, string LoginId, bool? isUserNamed)
        {
            if (isUserNamed.HasValue)
                return isUserNamed.Value;

            using (var query = new Query { Connection = connection })
            {
                query.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
                query.AddFields("IsNamedUser");
                query.AddWhere(r => r.tf["LoginId"] == LoginId);

                // A null IsNamedUser counts as false, and no matching row also gives false,
                // because FirstOrDefault returns the default bool.
                return query
                    .Select(r => r.tf["IsNamedUser"].IsNull() ? false : r.tf["IsNamedUser"].FetchBool().Value)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// A caller-supplied flag wins; otherwise a user counts as privileged when
        /// Authorization.CanRunAdminTool allows it.
        /// </summary>
        private bool IsPrivilegedUser(IConnection conn, string LoginId, bool? isUserPrivileged)
        {
            if (isUserPrivileged.HasValue)
                return isUserPrivileged.Value;

            return Authorization.CanRunAdminTool(LoginId, conn);
        }

        /// <summary>
        /// Reads the policy's minimum password age in days, where 0 disables the check.
        /// </summary>
        private int GetMinimumPasswordAge(IConnection connection)
        {
            var passwordPolicy = Password.PasswordPolicy.ReadFromDB(connection);
            return passwordPolicy.MinimumPasswordAge;
        }

        /// <summary>
        /// Returns whether enough days have passed since the last password change. It checks the
        /// newest active password-history entry first, then the identity table's password datetime.
        /// A user with neither date is allowed.
        /// </summary>
        private bool CheckForMinimumPasswordAgeCondition(string loginId, int minPwdAge, IConnection conn)
        {
            bool returnValue = true;
            // A minimum age of 0 means passwords can be changed at any time.
            if (minPwdAge == 0)
            {
                return returnValue;
            }

                  DateTime? lastModDate = null;
                  // The newest active history row is preferred because it records the most recent
                  // change.
                  lastModDate = GetLastPasswordChangeDate(loginId, conn);
                  if (!lastModDate.HasValue)
                  {
                        lastModDate = GetInternalPwdDateTime(loginId, conn);
                  }
                  // With no known change date there is nothing to measure against, so the change
                  // is allowed.
                  if (!lastModDate.HasValue)
                  {
                        return true;
                  }
                  // The cutoff is now in UTC minus the minimum age, so the last change must be at
                  // or before that cutoff.
                  DateTime currentDate = DateTime.UtcNow;
                  currentDate = currentDate.AddDays(-Convert.ToDouble(minPwdAge));
            if (lastModDate.HasValue)
            {
                // Example: with a minimum age of 2 days, a change 1 day ago is after the cutoff
                // and returns false, while a change 3 days ago returns true.
                returnValue = (currentDate >= lastModDate) ? true : false;
                return returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Opens its own connection, reads the minimum age from policy, and when an email is given,
        /// uses the login found for that email, falling back to the supplied login.
        /// </summary>
        public bool CheckForMinimumPasswordAgeCondition(string loginID, DataLayer.ConnectionParams cp, string emailID = "")
        {
            bool returnValue = true;
            using (IConnection conn = new Connection(cp, Connection.State.Open))
            {
                var minPwdAge = GetMinimumPasswordAge(conn);
                if (minPwdAge == 0)
                {
                    return returnValue;
                }

                // An email that matches no employee leaves loginID unchanged.
                if (!string.IsNullOrEmpty(emailID))
                {
                    loginID = GetLoginIDFromEmailId(emailID, conn) ?? loginID;
                }

                return CheckForMinimumPasswordAgeCondition(loginID, minPwdAge, conn);
            }
        }

        /// <summary>
        /// Returns the LoginID of one Employee row with this PrimaryEmail, or null when none
        /// exists.
        /// </summary>
        private string GetLoginIDFromEmailId(string emailID, IConnection connection)
        {
            using (var query = new Query { Connection = connection })
            {
                query.AddTable(new Table("Employee"));
                query.AddWhere(r => r.tf["PrimaryEmail"] == emailID);
                // Top = 1 keeps SingleOrDefault from throwing when several employees share the
                // email.
                query.Top = 1;
                query.AddFields(LoginIDFieldName);
                return query.Select(r => r.tf[LoginIDFieldName].FetchString()).SingleOrDefault();

            }
        }

                  /// <summary>
                  /// Returns the creation time of the newest active password-history row for the
                  /// login, or null when there is none.
                  /// </summary>
                  private DateTime? GetLastPasswordChangeDate(string loginID, IConnection connection)
                  {
                        using (var q = new Query { Connection = connection })
                        {
                              q.AddTable(new Table("Bradalin_data_password_history"));
                              q.AddWhere(r => r.tf["LoginId"] == loginID);
                              q.AddWhere(r => r.tf["IsActive"] == 1);
                              q.Top = 1;
                              q.AddFields("CreatedDateTime");
                              // Descending order with Top = 1 picks the most recent entry.
                              q.AddOrderBy(r => r.tf["CreatedDateTime"], OrderByDirection.Descending);
                              return q.Select(r => r.tf["CreatedDateTime"].FetchDateTime()).SingleOrDefault();

                        }
                  }
                  /// <summary>
                  /// Reads the stored password datetime from the composite identity table for the
                  /// login, or null when no row or value exists.
                  /// </summary>
                  private DateTime? GetInternalPwdDateTime(string loginID, IConnection connection)
                  {
                        using (var q = new Query { Connection = connection })
                        {
                              q.AddTable(new Table("Bradalin_CompositeContract_Identity"));
                              q.AddWhere(r => r.tf["LoginId"] == loginID);
                              q.Top = 1;
                              q.AddFields(InternalPwdDateTimeFieldName);

                              return q.Select(r => r.tf[InternalPwdDateTimeFieldName].FetchDateTime()).SingleOrDefault();

                        }
                  }


      }
}
