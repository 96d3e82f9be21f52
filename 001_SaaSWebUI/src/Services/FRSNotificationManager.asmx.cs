/*
 * Web service whose single method removes the cached FRS notification entry and then clears users'
 * notification history for the given record id.
 */
using System.Web;
using System.Web.Services;
using SaaS.WebUI;
using SaaS.WebUI.src;
using System.Web.UI;
using HEAT.Cache;


namespace SaaS.WebUI.Services
{
  [WebService(Namespace = "http://tempuri.org/")]
  [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
  [System.ComponentModel.ToolboxItem(false)]
  public class FRSNotificationManager : AppWebService
  {
    public FRSNotificationManager()
    { }

    public FRSNotificationManager(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
    {
    }

    [WebMethod]
    public void PublishNotification(string recId) {
      // The fully qualified name reaches the FRSNOTIFICATIONCACHE key on the SaaS.WebUI.src class
      // rather than the same-named service class in this namespace.
      HeatCacheController.Cache.Delete(new[] { SaaS.WebUI.src.FRSNotificationCache.FRSNOTIFICATIONCACHE });
      NotificationController.ClearUsersFrsNotificationHistory(recId, SessionContext);
    }
  }
}
