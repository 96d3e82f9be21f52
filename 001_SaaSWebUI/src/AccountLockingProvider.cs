/*
 * Wraps a config service client and a tenant id to expose that tenant's account-locking settings
 * and list of locked users, and to open a session through an API key. The session is built once
 * per provider instance and reused, so the first call to GetSessionContext fixes the host address
 * and user agent it is authenticated with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.AuthReponse;
using SaaS.WebUI.Context;

namespace SaaS.WebUI
{
  public sealed class AccountLockingProvider : IAccountLockingProvider
  {
    private string TenantId { get; set; }
    private ISessionContext SessionContext { get; set; }
    private IConfigServiceAPI ConfigService { get; set; }

    public AccountLockingProvider(IConfigServiceAPI configService, string tenantId)
    {
      TenantId = tenantId;
      ConfigService = configService;
    }

    public AccountLockingConfiguration GetConfiguration()
    {
      return ConfigService.GetAccountLockingConfiguration(TenantId);
    }

    /// <summary>
    /// Returns null, not an empty list, when the service reports no locked-user collection.
    /// </summary>
    public List<AccountLockInfo> GetAccountsLockInfo()
    {
      var lockedUserInfos = ConfigService.GetLockedUsers(TenantId);
      return lockedUserInfos == null ? null : lockedUserInfos.ToList();
    }

    /// <summary>
    /// Only the first call authenticates; later calls return the cached context and ignore their
    /// userHostAddress and userAgent arguments.
    /// </summary>
    public ISessionContext GetSessionContext(string userHostAddress, string userAgent)
    {
      if (SessionContext == null)
      {
        SessionContext = AuthenticateWithAPIKey(userHostAddress, userAgent);
      }

      return SessionContext;
    }

    private ISessionContext AuthenticateWithAPIKey(string userHostAddress, string userAgent)
    {
      var config = GetConfiguration();
      var databaseAuth = ConfigService.AuthenticateWithAPIKeyAndUser(config.APIKeyId, userHostAddress, userAgent, TenantId);

      // Throws only when locking is enabled and the API-key login did not succeed. In every other
      // case the connection parameters are taken from whatever response came back.
      if (config.Enabled && databaseAuth.AuthenticationStatus != AuthenticationStatus.Successful)
      {
        throw new Exception("Account locking configuration API key is not configured.");
      }

      var httpContext = ContextConverter.Convert(HttpContext.Current);
      var connectionParams = new ConnectionParams(databaseAuth.ProviderName, databaseAuth.ConnectionString, databaseAuth.UseServerTimeZone, databaseAuth.TenantId);
      return new SessionContext(SessionInfo.Get(databaseAuth.TenantId, databaseAuth.SessionId, connectionParams), httpContext);
    }

  }
}
