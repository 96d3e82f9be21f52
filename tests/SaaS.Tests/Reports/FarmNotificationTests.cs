/*
 * Follows farm notifications from an XML file into the tenant. The test writes three notifications
 * tagged by a random id, two current and one expired. It publishes one through
 * FRSNotificationManager, lists them through NotificationService inside a hand-built HttpContext,
 * and marks one as read before checking the popup and the feed. The finally block deletes the
 * file, clears the read history, then reloads and drops the notification cache so that later tests
 * do not see this run's items.
 */
using System;
using System.IO;
using System.Linq;
using SaaS.WebUI;
using SaaS.WebUI.Services;
using SaaS.WebUI.src;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class FarmNotificationTests
	{
		/// <summary>
		/// Builds one serialized notification. The message is HTML-escaped inside the XML, and the
		/// service must return it unescaped, as asserted below.
		/// </summary>
		private static string Item(string id, string type, DateTime start, DateTime end) =>
			$"<BRADALINNotificationItem><RecId>{id}</RecId><Subject>{type} {id}</Subject><Message>&lt;b&gt;Note&lt;/b&gt; {id}</Message><TypeOfNotification>{type}</TypeOfNotification>" +
			$"<Startdate>{start:yyyy-MM-ddTHH:mm:ssZ}</Startdate><Enddate>{end:yyyy-MM-ddTHH:mm:ssZ}</Enddate><NotificationCreatedDate>{start:yyyy-MM-ddTHH:mm:ssZ}</NotificationCreatedDate></BRADALINNotificationItem>";

		[Fact]
		public void PublishedFarmNotificationsAreListedUntilTheUserReadsThemAndExpiredOnesNever()
		{
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			string tag = Guid.NewGuid().ToString("N").Substring(0, 8), maint = "M" + tag, release = "R" + tag, old = "O" + tag;
			var now = DateTime.UtcNow;
			// the farm's operator writes the notifications (App.config StandIn.NotificationsFile) and publishes them to the tenant
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FarmNotifications.xml");
			// The expired item ended two days ago; the other two run from an hour ago to a day
			// ahead.
			File.WriteAllText(file, "<ArrayOfBRADALINNotificationItem>" + Item(maint, "Maintenance", now.AddHours(-1), now.AddDays(1))
				+ Item(release, "Release", now.AddHours(-1), now.AddDays(1)) + Item(old, "Maintenance", now.AddDays(-3), now.AddDays(-2)) + "</ArrayOfBRADALINNotificationItem>");
			// the data layer's commands and the cache read their settings before the System.Web request hides App.config
			global::DataLayer.Command.SetThreadLevelCommandTimeout(60);
			_ = HEAT.Cache.HeatCacheController.Cache;
			// Clears any earlier read mark on the maintenance item so that it starts unread.
			NotificationController.ClearUsersFrsNotificationHistory(maint, session);
			// The tenant-level list includes all three items, the expired one too.
			Assert.Equal(3, NotificationController.GetTenantBRADALINNotifications(session).Count(n => n.RecId.EndsWith(tag)));
			try
			{
				// as the signed-in Admin calls the services: the farm publishes (FRSNotificationManager.asmx), the user lists and reads one
				var context = SystemWebContext.Create("http://localhost/services/NotificationService.asmx/GetFRSNotification", "", TextWriter.Null);
				context.Items[ContextConst.SessionContext] = session;
				// The session is placed in the request items. Current is reset in finally so that
				// later code on this thread does not run inside this request.
				System.Web.HttpContext.Current = context;
				try
				{
					new FRSNotificationManager().PublishNotification(release);
					var service = new NotificationService();
					FRSNotification all = service.GetFRSNotification();
					Assert.Equal("Maintenance " + maint, all.MaintenanceNotification.Single(n => n.RecId.EndsWith(tag)).Subject);
					Assert.Equal("<b>Note</b> " + release, all.ReleaseNotification.Single(n => n.RecId.EndsWith(tag)).Message);
					// Marks the maintenance item as read for this user.
					service.UpdateUserFRSNotification("Maintenance", maint);
				}
				finally { System.Web.HttpContext.Current = null; }

				// After the read, the popup leaves out the maintenance item but still shows the
				// release item. The feed lists both current items, maintenance first, and never
				// the expired one.
				var popup = NotificationController.GetNotificationPopup(session, true);
				Assert.DoesNotContain(popup.MaintenanceNotification, n => n.RecId == maint);
				Assert.Contains(popup.ReleaseNotification, n => n.RecId == release);
				Assert.Equal(new[] { maint, release }, NotificationController.GetFRSFeed(session).Items.Select(i => i.Id).Where(i => i.EndsWith(tag)));
			}
			finally
			{
				File.Delete(file);
				NotificationController.ClearUsersFrsNotificationHistory(maint, session);
				NotificationController.ReloadFRSNotificationCache(session);
				HEAT.Cache.HeatCacheController.Cache.Delete(new[] { SaaS.WebUI.src.FRSNotificationCache.FRSNOTIFICATIONCACHE });
			}
		}
	}
}
