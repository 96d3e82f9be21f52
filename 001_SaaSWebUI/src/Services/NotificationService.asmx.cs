/*
 * Script-callable service with two session-bound calls into NotificationController: one returns
 * the current FRS notification popup, the other updates the user's FRS notification for a given
 * type and record id.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;

using DataLayer;
using SaaS.MKMShared;
using SaaS.WebUI.src;
using AppServer.CacheNotifications;
using HEAT.FilesSupport;
using HEAT.Form;
using HEAT.MsgAttach;
using SessionContext = SaaS.WebUI.SessionContext;

namespace SaaS.WebUI.Services
{
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[ScriptService]
	public class NotificationService : AppWebService
	{

		public NotificationService()
		{
		}
		public NotificationService(Microsoft.AspNetCore.Http.HttpContext httpContext)
			: base(httpContext)
		{
		}


		[WebMethod]
		public FRSNotification GetFRSNotification()
		{
			// The popup is read for the caller's SessionContext with false as the second argument.
			return NotificationController.GetNotificationPopup(SessionContext, false);
		}
		[WebMethod]
		public void UpdateUserFRSNotification(string type, string recId)
		{
			NotificationController.UpdateUserFRSNotification(type, recId, SessionContext);
		}
	}
}
