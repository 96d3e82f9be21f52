/*
 * Task-based counterpart of IAuthentication: most operations keep the same parameters and return a
 * task of the same result type. It has no concurrent-session check. Here the
 * GetIdentityInitiatedProviderNames overload without a tenant ID is not marked obsolete.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CentralConfig.Contract;
using HEAT.Legacy.Authentication.Sso;

namespace DataLayer.Security
{
	public interface IAuthenticationAsync
	{
		Task<AuthResult> AuthenticateUser(string userName, string password, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData, ISessionContext context);
		Task<AuthResult> AuthenticateBioMetricUser(string tenantId, string deviceId, string userName, string bioMetricToken, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, string ldapConnectionString, bool useExternalAuthFirst, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData, ISessionContext context);
		Task<string> GetLoginId(string deviceId, string tenantId, ConnectionParams connParams);
		Task<AuthResult> AuthenticateDomainUser(string userName, TenantSecondaryKeyParams secondaryKeyParams, ConnectionParams connParams, ISessionContext context);
		Task<AuthResult> FindUserByName(string userName, ConnectionParams connParams, ISessionContext context);
		Task<SsoLogin[]> GetUserExternalLogins(string userName, ExternalAuthenticationType providerType, IConnection connection);
		Task<KeyValuePair<string, SsoLogin>> GetSaaSAndExternalLogin(string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName, IConnection connection, ISessionContext context);
		Task<Dictionary<string, bool>> GetIdentityInitiatedProviderNames(IConnection connection);
		Task<Dictionary<string, bool>> GetIdentityInitiatedProviderNames(IConnection connection, string tenantId, bool isMSP = false);
		Task<ChangePasswordResult> ChangePassword(string oldPassword, string newPassword, string confirm, PasswordHashAlgorithm algorithm, ISessionContext context, IExecuteAction executeAction);
		/// <summary>
		/// Unlike the synchronous version, this takes the minimum password age and an IConnection,
		/// instead of ConnectionParams and an email ID.
		/// </summary>
		Task<bool> CheckForMinimumPasswordAgeCondition(string loginId, int minPwdAge, IConnection conn);
	}
}
