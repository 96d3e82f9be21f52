/*
 * Exposes user authentication, password changes, external-login lookups and concurrent-session
 * checks as static calls that forward, with no extra logic, to one shared IAuthentication
 * instance. AuthenticationImpl creates that instance on first use with double-checked locking, so
 * every later call reuses the same AuthenticationSaaS object and whatever state it holds. Methods
 * that take the session context as their first parameter pass it last to the instance. The only
 * local logic is in the two status-mapping methods, which turn an AuthenticationStatus into fixed
 * text, one as a string and one as an ExceptionMessage.
 */
using System;
using System.Collections.Generic;
using DataLayer.Security.SaaS;
using HEAT.Cache;
using HEAT.Legacy.Authentication.Sso;
using SaaS.Shared;

namespace DataLayer.Security
{
	/// <summary>
	/// Holds no state of its own, so thread safety and caching behaviour come entirely from the
	/// instance returned by AuthenticationImpl.Instance.
	/// </summary>
	public static class Authentication
	{
        /// <summary>
        /// Every setting is passed through unchanged, including the LDAP connection string, both
        /// ordering flags and the tenant's account-locking data; only the position of context
        /// moves, from first to last.
        /// </summary>
        public static AuthResult AuthenticateUser(ISessionContext context, string userName, string password, CentralConfig.Contract.TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData)
        {
            return AuthenticationImpl.Instance.AuthenticateUser(userName, password, secondaryKeyParams, connParams, ldapConnectionString, useExternalAuthFirst, inplaceLdapAuth, accountLockingTenantData, context);
        }
	    /// <summary>
		/// Authenticate a user using a biometric authentication token.
		/// </summary>
		/// <param name="context">Instance of SessionContext implementation.</param>
		/// <param name="tenantId">TenantId for the user.</param>
		/// <param name="deviceId">DeviceId for biometric device.</param>
		/// <param name="userName">LoginId of the user to authenticate.</param>
		/// <param name="bioMetricToken">BioMetric Authentication Token to be validated.</param>
		/// <param name="connParams">ConnectionParams for DB.</param>
		/// <param name="ldapConnectionString">LdapConnectionString for default LDAP authentication attempt.</param>
		/// <param name="useExternalAuthFirst">True if an External Auth should be attempted before authenticating against local DB.</param>
		/// <param name="inplaceLdapAuth">True if LDAP authenticate in place of local db authentication.</param>
		/// <param name="accountLockingTenantData">Object implementing IAccountLockingTenantData to represent tenant's Account Locking configuration.</param>
		/// <returns>AuthResult object.</returns>
	    public static AuthResult AuthenticateBioMetricUser(ISessionContext context, string tenantId, string deviceId, string userName, string bioMetricToken, CentralConfig.Contract.TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData)
	    {
	        return AuthenticationImpl.Instance.AuthenticateBioMetricUser(tenantId, deviceId, userName, bioMetricToken, secondaryKeyParams, connParams, ldapConnectionString, useExternalAuthFirst, inplaceLdapAuth, accountLockingTenantData, context);
	    }

	    /// <summary>
		/// Get the login id for a deviceId and tenantId.
		/// </summary>
		/// <param name="deviceId">DeviceId for biometric device.</param>
		/// <param name="tenantId">TenantId for the user.</param>
		/// <param name="connParams">ConnectionParams for DB.</param>
		/// <returns>LoginId associated with the device.</returns>
	    public static string GetLoginId(string deviceId, string tenantId, ConnectionParams connParams)
	    {
	        // Needs no session context: the lookup depends only on the device id, the tenant id
	        // and the connection parameters.
	        return AuthenticationImpl.Instance.GetLoginId(deviceId, tenantId, connParams);
	    }
		
		/// <summary>
		/// Domain login takes no password; only the user name, the tenant secondary-key parameters
		/// and the connection settings reach the instance.
		/// </summary>
		public static AuthResult AuthenticateDomainUser(ISessionContext context, string userName, CentralConfig.Contract.TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams)
		{
			return AuthenticationImpl.Instance.AuthenticateDomainUser(userName, secondaryKeyParams, connParams, context);
		}

		public static AuthResult FindUserByName(ISessionContext context, string userName, ConnectionParams connParams)
		{
			return AuthenticationImpl.Instance.FindUserByName(userName, connParams, context);
	}

		/// <summary>
		/// Unlike the login methods, context and executeAction keep their positions when forwarded.
		/// </summary>
		public static ChangePasswordResult ChangePassword(string Old, string New, string Confirm, PasswordHashAlgorithm algorithm, ISessionContext context, IExecuteAction executeAction)
		{
			return AuthenticationImpl.Instance.ChangePassword(Old, New, Confirm, algorithm, context, executeAction);
		}

        /// <summary>
        /// When the caller supplies only a login id, emailID defaults to an empty string, and that
        /// default is forwarded as it is.
        /// </summary>
        public static bool CheckForMinimumPasswordAgeCondition(string loginID, ConnectionParams cp, string emailID = "")
        {
            return AuthenticationImpl.Instance.CheckForMinimumPasswordAgeCondition(loginID, cp, emailID);
        }

		/// <summary>
		/// Each listed status maps to fixed text through S._S. Any status without a case falls to a
		/// generic default that, unlike the exception variant below, does not include the status
		/// value.
		/// </summary>
		public static string AuthenticationStatusToString(AuthenticationStatus status)
		{
			switch (status)
			{
				case AuthenticationStatus.Success:
					return S._S("Success.");
				case AuthenticationStatus.AccessDenied:
					return S._S("Access denied.");
				case AuthenticationStatus.TenantNotFound:
					return S._S("Tenant not found.");
				case AuthenticationStatus.TenantMaintenanceMode:
					return S._S("Tenant in maintenance mode.");
				case AuthenticationStatus.WrongSessionKeyFormat:
					return S._S("Wrong session key format.");
				case AuthenticationStatus.SessionNotFound:
					return S._S("Session not found.");
				case AuthenticationStatus.SessionExpired:
					return S._S("Session expired.");
				case AuthenticationStatus.IncompatibleVersion:
					return S._S("Incompatible version, please login again.");
				case AuthenticationStatus.CsrfValidationFailure:
					return S._S("CSRF validation failed.");
				case AuthenticationStatus.AnonymousUserAccessDenied:
					return S._S("Anonymous user authentication failed.");
				case AuthenticationStatus.TenantIdMismatch:
					return S._S("Session was accessed with a URL with an invalid subdomain.");
				case AuthenticationStatus.TenantNotAssigned:
					return S._S("Role for session was not assigned.");
				case AuthenticationStatus.UserMismatch:
					return S._S("Security violation: user for session was changed");

				case AuthenticationStatus.UnknownFailure:
					return S._S("Unknown failure.");
                case AuthenticationStatus.SessionTerminated:
                    return S._S("Session Terminated.");
                case AuthenticationStatus.MaximumConcurrentSessionReached:
                    return S._S("You have reached the maximum concurrent sessions possible. Please logout from other devices and try again.");
                case AuthenticationStatus.AccountTemporarilyLocked:
                    return S._S("Your account has been temporarily locked.");
                case AuthenticationStatus.AccountPermanentlyLocked:
                    return S._S("Your account has been permanently locked.");
                default:
					return S._S("Unknown authentication status.");
			}
		}

        /// <summary>
        /// Covers the same eighteen statuses with the same texts as AuthenticationStatusToString,
        /// in a slightly different order, but builds ExceptionMessage values through S._E. A new
        /// status therefore needs a case in both switches to get specific text in both places.
        /// </summary>
        internal static ExceptionMessage AuthenticationStatusToExceptionMessage(AuthenticationStatus status)
        {
            switch (status)
            {
                case AuthenticationStatus.Success:
                    return S._E("Success.");
                case AuthenticationStatus.AccessDenied:
                    return S._E("Access denied.");
                case AuthenticationStatus.TenantNotFound:
                    return S._E("Tenant not found.");
                case AuthenticationStatus.TenantMaintenanceMode:
                    return S._E("Tenant in maintenance mode.");
                case AuthenticationStatus.WrongSessionKeyFormat:
                    return S._E("Wrong session key format.");
                case AuthenticationStatus.SessionNotFound:
                    return S._E("Session not found.");
                case AuthenticationStatus.SessionExpired:
                    return S._E("Session expired.");
                case AuthenticationStatus.IncompatibleVersion:
                    return S._E("Incompatible version, please login again.");
				case AuthenticationStatus.AnonymousUserAccessDenied:
                    return S._E("Anonymous user authentication failed.");
                case AuthenticationStatus.CsrfValidationFailure:
                    return S._E("CSRF validation failed.");
                case AuthenticationStatus.TenantIdMismatch:
                    return S._E("Session was accessed with a URL with an invalid subdomain.");
                case AuthenticationStatus.TenantNotAssigned:
                    return S._E("Role for session was not assigned.");
                case AuthenticationStatus.UserMismatch:
                    return S._E("Security violation: user for session was changed");
                case AuthenticationStatus.UnknownFailure:
                    return S._E("Unknown failure.");
                case AuthenticationStatus.SessionTerminated:
                    return S._E("Session Terminated.");
                case AuthenticationStatus.AccountTemporarilyLocked:
                    return S._E("Your account has been temporarily locked.");
                case AuthenticationStatus.AccountPermanentlyLocked:
                    return S._E("Your account has been permanently locked.");
                case AuthenticationStatus.MaximumConcurrentSessionReached:
                    return S._E("You have reached the maximum concurrent sessions possible. Please logout from other devices and try again.");
                default:
                    // The status name is appended to the message. For example, a value cast from
                    // 99 that matches no member gives "Unknown authentication status: 99", because
                    // enum ToString falls back to the number.
                    return S._E(String.Format("Unknown authentication status: {0}", status.ToString()));
            }
        }

        /// <summary>
        /// Takes a caller-supplied connection rather than connection parameters and does no session
        /// handling here.
        /// </summary>
        public static SsoLogin[] GetUserExternalLogins(string userName, ExternalAuthenticationType providerType, IConnection connection)
        {
            return AuthenticationImpl.Instance.GetUserExternalLogins(userName, providerType, connection);
        }

        /// <summary>
        /// The pairing of a string key with an SsoLogin is produced by the instance;
        /// emailForExistingProfile and providerName are forwarded as given.
        /// </summary>
        public static KeyValuePair<string, SsoLogin> GetSaaSAndExternalLogin(ISessionContext context, string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName, IConnection connection)
        {
            return AuthenticationImpl.Instance.GetSaaSAndExternalLogin(externalLoginId, providerType, emailForExistingProfile, providerName, connection, context);
        }

#pragma warning disable 0618
        /// <summary>
        /// Compiler warning 0618, which flags use of an obsolete member, is suppressed around this
        /// overload because it calls the instance's tenant-less overload. The overload below is the
        /// one that takes a tenant id.
        /// </summary>
        public static Dictionary<string, bool> GetIdentityInitiatedProviderNames(IConnection connection)
        {
            return AuthenticationImpl.Instance.GetIdentityInitiatedProviderNames(connection);
        }
#pragma warning restore 0618

        /// <summary>
        /// isMSP defaults to false, so callers that omit it always forward false.
        /// </summary>
        public static Dictionary<string, bool> GetIdentityInitiatedProviderNames(IConnection connection, string tenantId, bool isMSP = false)
        {
            return AuthenticationImpl.Instance.GetIdentityInitiatedProviderNames(connection, tenantId, isMSP);
        }

        /// <summary>
        /// The nullable flags let a caller leave the named and privileged status unknown; null is
        /// forwarded as is and is not turned into false.
        /// </summary>
        public static bool IsFurtherConcurrentSessionPossible(string LoginId, IConnection conn, bool? isUserNamed, bool? isUserPrivileged)
        {
            return AuthenticationImpl.Instance.IsFurtherConcurrentSessionPossible(LoginId, conn, isUserNamed, isUserPrivileged);
        }
    }

	/// <summary>
	/// Owns the single IAuthentication used by the facade; CreateImpl is the only place that picks
	/// the concrete type.
	/// </summary>
	internal static class AuthenticationImpl
	{
		/// <summary>
		/// Taken only while the instance has not yet been created.
		/// </summary>
		private static readonly object MLock = new object();
		/// <summary>
		/// volatile ensures that the reference written inside the lock is seen by threads reading
		/// it on the unlocked fast path.
		/// </summary>
		private static volatile IAuthentication _mImpl;

		internal static IAuthentication Instance
		{
			get
			{
				// Once the instance exists, this first check skips the lock, so the common path
				// costs a single volatile read.
				if (_mImpl == null)
				{
					lock (MLock)
					{
						// This second check, made under the lock, stops two threads that both saw
						// null from each creating an instance; the later thread finds the field
						// already set and returns it.
						if (_mImpl == null)
						{
							_mImpl = CreateImpl();
						}
					}
				}
				return _mImpl;
			}
		}

		/// <summary>
		/// If the constructor throws, _mImpl stays null and the next read of Instance tries again.
		/// </summary>
		private static IAuthentication CreateImpl()
		{
			return new AuthenticationSaaS();
		}
	}
}
