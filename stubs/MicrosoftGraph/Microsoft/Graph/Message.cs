// Stands in for the Microsoft Graph v4 client (Microsoft.Graph 4.x is not served for net48 with its Microsoft.Graph.Core 2.x): Microsoft.Graph.Message.
using System.Collections.Generic;

namespace Microsoft.Graph
{
	public class Message
	{
		public string Subject { get; set; }

		public ItemBody Body { get; set; }

		public Recipient From { get; set; }

		public IEnumerable<Recipient> ToRecipients { get; set; }

		public IEnumerable<Recipient> CcRecipients { get; set; }

		public IEnumerable<Recipient> BccRecipients { get; set; }

		public MessageAttachmentsCollectionPage Attachments { get; set; }
	}
}
