/*
 * Serves the tenant's service notifications. The FRS-named methods pass straight to their BRADALIN
 * counterparts. The rest fetch notifications from the central config service, split them into
 * maintenance and release lists, and track in a history table which ones a user has already seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Syndication;
using CentralConfig.Contract;
using DataLayer;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.src
{
	public static partial class NotificationController
	{
		private const string NotificationHistoryTable = "Bradalin_ops_User_BRADALINNotificationHistory";

		public static SyndicationFeed GetFRSFeed(ISessionContext context)
		{
			return GetBRADALINFeed(context);
		}

		public static SyndicationFeed GetEmptyFRSFeed(Exception ex)
		{
			return GetEmptyBRADALINFeed(ex);
		}

		public static void ReloadFRSNotificationCache(ISessionContext context)
		{
			ReloadBRADALINNotificationCache(context);
		}

		public static void UpdateUserFRSNotification(string type, string recId, ISessionContext context)
		{
			UpdateUserBRADALINNotification(type, recId, context);
		}

		public static void ClearUsersFrsNotificationHistory(string recId, ISessionContext context)
		{
			// Rows are removed for this notification id for every user, since no UserId condition
			// is added.
			using (var connection = new Connection(context))
			{
				var delete = new Delete(NotificationHistoryTable);
				delete.Connection = connection;
				delete.AddWhere(r => r.tf["BRADALINNotificationId"] == recId);
				delete.Execute();
			}
		}

		public static List<BRADALINNotificationItem> GetTenantBRADALINNotifications(ISessionContext context)
		{
			// A null answer from the config service becomes an empty list, and context is not
			// consulted.
			var items = ServiceFactory.GetService<IConfigServiceAPI>().GetBRADALINNotifications() ?? new BRADALINNotificationItem[0];
			return items.ToList();
		}

		private static BRADALINNotification ProcessNotificationItems(ISessionContext context, List<BRADALINNotificationItem> items, bool userHistory)
		{
			var maintenanceType = MaintenanceTypeDetails.Maintenance.ToString();
			// Items are split by the text of TypeOfNotification: Maintenance goes one way, and
			// every other type counts as a release.
			var maintenance = items.Where(i => i.TypeOfNotification.ToString() == maintenanceType).ToList();
			var release = items.Where(i => i.TypeOfNotification.ToString() != maintenanceType).ToList();
			var result = new BRADALINNotification
			{
				MaintenanceNotification = maintenance,
				ReleaseNotification = release,
				AllReleaseNotification = release.ToList()
			};

			// With userHistory set, items the user has seen are dropped from the maintenance and
			// release lists, while AllReleaseNotification keeps every release item.
			if (userHistory)
			{
				var seen = GetSeenNotificationIds(context);
				result.MaintenanceNotification = maintenance.Where(i => !seen.Contains(i.RecId)).ToList();
				result.ReleaseNotification = release.Where(i => !seen.Contains(i.RecId)).ToList();
			}

			return result;
		}

		private static HashSet<string> GetSeenNotificationIds(ISessionContext context)
		{
			var userId = context.LoginID();
			using (var connection = new Connection(context))
			using (var query = new Query())
			{
				query.Connection = connection;
				query.AddTable(NotificationHistoryTable);
				query.AddField("BRADALINNotificationId");
				query.AddWhere(r => r.tf["UserId"] == userId);
				// The set is built before the using block ends, which enumerates the query while
				// its connection is still open; matching ignores case.
				return new HashSet<string>(query.Select(r => r.tf["BRADALINNotificationId"].FetchString()), StringComparer.OrdinalIgnoreCase);
			}
		}
	}
}
