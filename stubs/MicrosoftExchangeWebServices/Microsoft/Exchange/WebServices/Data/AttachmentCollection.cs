// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.AttachmentCollection.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Exchange.WebServices.Data
{
	public sealed class AttachmentCollection : IEnumerable<Attachment>
	{
		private readonly List<Attachment> _items = new List<Attachment>();

		public int Count
		{
			get { return _items.Count; }
		}

		public Attachment this[int index]
		{
			get { return _items[index]; }
		}

		public FileAttachment AddFileAttachment(string name, Stream contentStream)
		{
			var attachment = new FileAttachment { Name = name, ContentStream = contentStream };
			_items.Add(attachment);
			return attachment;
		}

		public IEnumerator<Attachment> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
