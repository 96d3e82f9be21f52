/*
 * Stores a webhook definition with its endpoint extension, the quick action it runs, a disabled
 * flag and revision data, as a metadata type keyed on Id.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_webhooks", "Id")]
	public class WebhookMetaData : IMetaData, IWebhookMetaData
	{
		// a new webhook (Webhooks.asmx Add) has its own id, as a new quick action has
		public WebhookMetaData()
		{
			// Guid.ToString() gives the 36-character hyphenated form. A serializer or caller that
			// later assigns Id replaces this value.
			Id = Guid.NewGuid().ToString();
		}

		public string Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string EndpointExtension { get; set; }
		public string QuickAction { get; set; }
		public string QuickAction_Valid { get; set; }
		public bool IsDisabled { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// MemberwiseClone runs no constructor, so the copy keeps this object's Id instead of
		/// getting a new Guid.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
