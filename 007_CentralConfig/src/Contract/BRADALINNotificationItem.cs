/*
 * Serializable notification with record id, subject, message, a maintenance-or-release type, start
 * and end dates and a creation timestamp.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class BRADALINNotificationItem
	{
		public string RecId { get; set; }

		public string Subject { get; set; }

		public string Message { get; set; }

		public MaintenanceTypeDetails TypeOfNotification { get; set; }

		public DateTime Startdate { get; set; }

		public DateTime Enddate { get; set; }

		public DateTime NotificationCreatedDate { get; set; }
	}
}
