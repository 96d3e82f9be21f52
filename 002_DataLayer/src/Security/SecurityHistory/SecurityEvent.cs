/*
 * Holds one security-history entry: tenant, event type, message, user and client IP. EventDate is
 * stamped in UTC when the object is built.
 */
using System;

namespace DataLayer.Security.SecurityHistory
{
	public class SecurityEvent
	{
		public SecurityEvent()
		{
			EventDate = DateTime.UtcNow;
		}

		/// <summary>
		/// Chains to the parameterless constructor, so EventDate is set here too.
		/// </summary>
		public SecurityEvent(string tenantId, SecurityEventType eventType)
			: this()
		{
			TenantId = tenantId;
			EventType = eventType;
		}

		public string RecId { get; set; }

		public string TenantId { get; set; }

		public SecurityEventType EventType { get; set; }

		public string Message { get; set; }

		public string UserId { get; set; }

		public DateTime EventDate { get; set; }

		public string ClientIp { get; set; }
	}
}
