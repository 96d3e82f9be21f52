/*
 * Checks that workflow events queued for a subscription reach only their own service, oldest
 * first, and that a confirmed event leaves the queue. Queue writes event rows straight into the
 * event table, so no object needs to be saved; GetNotifications reads by service and subscription
 * up to a row limit.
 */
using System;
using System.Linq;
using DataLayer;
using SaaS.Tests.Admin;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Operations
{
	// the events queued for a subscriber's service (EventSubscriptionService GetNotifications, ConfirmNotifications)
	public class EventSubscriptionTests
	{
		/// <summary>
		/// Every queued row is an Incident event of type 4 for the localhost tenant, stamped with
		/// the current UTC time.
		/// </summary>
		private static void Queue(ISessionContext session, string subscriptionId, int service, string recId)
		{
			using (var connection = new Connection(session))
			using (var insert = new Insert("Bradalin_ops_workflow_event") { Connection = connection })
			{
				insert.SetValue("subscription_id", subscriptionId);
				insert.SetValue("bo_type", "Incident");
				insert.SetValue("bo_recid", recId);
				insert.SetValue("bo_tenant_id", "localhost");
				insert.SetValue("event_type", 4);
				insert.SetValue("bo_lastmoddatetime", DateTime.UtcNow);
				insert.SetValue("esc_service_id", service);
				insert.Execute();
			}
		}

		[Fact]
		public void AServiceReadsItsEventsInOrderAndConfirmedOnesLeave()
		{
			var session = AdminSession.Admin();
			string subscription = "sub-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Queue(session, subscription, 71, "A1");
			Queue(session, subscription, 71, "A2");
			Queue(session, subscription, 72, "B1");

			// A limit of 1 returns only the oldest event, A1; a limit of 10 returns both of
			// service 71's events, while B1 stays with service 72.
			var first = EventSubscriptionController.GetNotifications(session, 71, subscription, 1);
			var all = EventSubscriptionController.GetNotifications(session, 71, subscription, 10);
			Assert.Equal(new[] { "A1" }, first.Notifications.Select(n => n.BORecId));
			Assert.Equal(new[] { "A1", "A2" }, all.Notifications.Select(n => n.BORecId));

			// Confirming A1's event id for service 71 leaves only A2 for that service and does not
			// touch service 72's event.
			Assert.Equal(SubscriptionResponseCodes.Success, EventSubscriptionController.ConfirmNotifications(session, 71, new[] { all.Notifications[0].EventId }).ResultCode);
			Assert.Equal(new[] { "A2" }, EventSubscriptionController.GetNotifications(session, 71, subscription, 10).Notifications.Select(n => n.BORecId));
			Assert.Equal(new[] { "B1" }, EventSubscriptionController.GetNotifications(session, 72, subscription, 10).Notifications.Select(n => n.BORecId));
		}
	}
}
