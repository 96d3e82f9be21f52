/*
 * A notification holder built by implicit conversion from the contract notification type.
 */
using System.Collections.Generic;
using CentralConfig.Contract;

namespace SaaS.WebUI.src
{
	public class FRSNotification
	{
		public List<BRADALINNotificationItem> MaintenanceNotification;
		public List<BRADALINNotificationItem> ReleaseNotification;
		public List<BRADALINNotificationItem> AllReleaseNotification;

		/// <summary>
		/// A null source converts to null. The three lists are assigned by reference, so the result
		/// shares them with the source.
		/// </summary>
		public static implicit operator FRSNotification(BRADALINNotification notification)
		{
			if (notification == null)
			{
				return null;
			}

			return new FRSNotification
			{
				MaintenanceNotification = notification.MaintenanceNotification,
				ReleaseNotification = notification.ReleaseNotification,
				AllReleaseNotification = notification.AllReleaseNotification
			};
		}
	}
}
