/*
 * Attachment metadata as read from and written to the attachment table, plus the session used when
 * inserting it.
 */
using System;

namespace DataLayer
{
	public class AttachmentEntity
	{
		public string ID { get; set; }

		public string Name { get; set; }

		public string Description { get; set; }

		public string ContentType { get; set; }

		public int ContentLength { get; set; }

		public string SaveType { get; set; }

		public string SaveDirectory { get; set; }

		public string URL { get; set; }

		public ISessionContext SessionContext { get; set; }
	}
}
