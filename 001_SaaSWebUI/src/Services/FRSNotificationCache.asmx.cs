/*
 * Web service whose single method writes an info log entry and then asks NotificationController to
 * reload the FRS notification cache for the current session context.
 */
using System.Web;
using System.Web.Services;
using SaaS.WebUI;
using SaaS.WebUI.src;
using System.Web.UI;
using HEAT.Cache;
using ServiceManager.Logging;

namespace SaaS.WebUI.Services
{
  [WebService(Namespace = "http://tempuri.org/")]
  [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
  [System.ComponentModel.ToolboxItem(false)]
  public class FRSNotificationCache : AppWebService
  {
    public FRSNotificationCache()
    {}
    
    public FRSNotificationCache(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
    {
    }

    [WebMethod]
    public void ClearNotificationCache()
    {
      // The log entry is written before the reload, so it is recorded even if the reload throws.
      new LogAccess().LogInfo(SubSystemID.FUI_WEBFORM, new LoggingContext(), "WebMethod ClearNotificationCache: reset FRSNotification cache.");
      NotificationController.ReloadFRSNotificationCache(SessionContext);
    }
  }
}
