/*
 * Holds a tenant id and a config service client, and fetches that tenant's concurrent-session
 * configuration from the service on every GetConfiguration call, with no caching.
 */
using System.Web;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.AuthReponse;
using SaaS.WebUI.Context;

namespace SaaS.WebUI
{
  public sealed class ConcurrentSessionProvider : IConcurrentSessionProvider
  {
    private string TenantId { get; set; }
    private IConfigServiceAPI ConfigService { get; set; }

    public ConcurrentSessionProvider(IConfigServiceAPI configService, string tenantId)
    {
      TenantId = tenantId;
      ConfigService = configService;
    }

    public ConcurrentSessionConfiguration GetConfiguration()
    {
      return ConfigService.GetConcurrentSessionConfiguration(TenantId);
    }
  }
}
