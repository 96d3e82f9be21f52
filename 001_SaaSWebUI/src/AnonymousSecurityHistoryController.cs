/*
 * Passes each security event straight to the config service resolved from ServiceFactory on every
 * call, with no checks or buffering.
 */
using CentralConfig.Contract;
using DataLayer.Security;
using DataLayer.Security.SecurityHistory;
using ServiceManager.Service.Common;

namespace SaaS.WebUI
{
  public sealed class AnonymousSecurityHistoryController : IAnonymousSecurityHistoryController
  {
    public void InsertEvent(SecurityEvent value)
    {
      ServiceFactory.GetService<IConfigServiceAPI>().InsertSecurityEvent(value);
    }
  }
}
