/*
 * Synchronous authentication contract. Password, biometric and domain sign-in each return an
 * AuthResult. It also covers user lookup by name, password change, minimum-password-age checks,
 * external SSO logins, identity-initiated provider names and a concurrent-session check. Password
 * and biometric sign-in also receive the tenant's account-locking data and the LDAP options.
 */
using System;
using System.Collections.Generic;
using CentralConfig.Contract;
using HEAT.Legacy.Authentication.Sso;

namespace DataLayer.Security
{
	public interface IAuthentication
	{
		AuthResult AuthenticateUser(string userName, string password, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData, ISessionContext context);
		AuthResult AuthenticateBioMetricUser(string tenantId, string deviceId, string userName, string bioMetricToken, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData, ISessionContext context);
		string GetLoginId(string deviceId, string tenantId, ConnectionParams connParams);
		AuthResult AuthenticateDomainUser(string userName, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, ISessionContext context);
		AuthResult FindUserByName(string userName, ConnectionParams connParams, ISessionContext context);
		ChangePasswordResult ChangePassword(string oldPassword, string newPassword, string confirm, PasswordHashAlgorithm algorithm, ISessionContext context, IExecuteAction executeAction);
		bool CheckForMinimumPasswordAgeCondition(string loginID, ConnectionParams cp, string emailID = "");
		SsoLogin[] GetUserExternalLogins(string userName, ExternalAuthenticationType providerType, IConnection connection);
		KeyValuePair<string, SsoLogin> GetSaaSAndExternalLogin(string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName, IConnection connection, ISessionContext context);
		/// <summary>
		/// Marked obsolete in favour of the overload that also takes the tenant ID and the isMSP
		/// flag.
		/// </summary>
		[Obsolete("Use GetIdentityInitiatedProviderNames(IConnection, string, bool)")]
		Dictionary<string, bool> GetIdentityInitiatedProviderNames(IConnection connection);
		Dictionary<string, bool> GetIdentityInitiatedProviderNames(IConnection connection, string tenantId, bool isMSP = false);
		/// <summary>
		/// The named and privileged flags are nullable, so a caller can pass null where it does not
		/// know them.
		/// </summary>
		bool IsFurtherConcurrentSessionPossible(string LoginId, IConnection conn, bool? isUserNamed, bool? isUserPrivileged);
	}
}
