using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer
{
	public static class AttachmentsController
	{
		private static readonly HashSet<string> BlockedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".msp", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ps1", ".cpl", ".hta", ".jar", ".dll", ".reg"
		};

		public static bool ValidateAttachmentType(string fileName, ISessionContext sessionContext)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				return false;
			}
			string extension = Path.GetExtension(fileName.Trim());
			return !string.IsNullOrEmpty(extension) && !BlockedExtensions.Contains(extension);
		}

		public static byte[] ReadToEnd(Stream stream)
		{
			if (stream == null)
			{
				return null;
			}
			if (stream.CanSeek)
			{
				stream.Position = 0;
			}
			using (var buffer = new MemoryStream())
			{
				stream.CopyTo(buffer);
				return buffer.ToArray();
			}
		}

		public static string ReadToEnd(MemoryStream stream)
		{
			return stream == null ? null : Convert.ToBase64String(stream.ToArray());
		}

		public static AttachmentEntity GetAttachmentById(IConnection connection, string id)
		{
			throw new NotImplementedException();
		}

		public static Query GetAttachmentByIdDAR(IConnection connection, string id)
		{
			throw new NotImplementedException();
		}

		public static string GetAttachmentNameById(IConnection connection, string id, ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public static List<AttachmentEntity> GetAttachments(IConnection connection, Expression<Func<Record, bool>> where)
		{
			throw new NotImplementedException();
		}

		public static string InsertAttachment(AttachmentEntity attachment, AttachmentsConfiguration configuration, IExecuteAction executeAction, string fileName, string hostName, Stream content, string objectId, string objectType, string relationshipTag = null)
		{
			throw new NotImplementedException();
		}

		public static string InsertAttachment(IExecuteAction executeAction, AttachmentEntity attachment, AttachmentsConfiguration configuration, ObjectAttachmentCommandData commandData)
		{
			throw new NotImplementedException();
		}

		public static void LinkAttachment(ISessionContext sessionContext, string attachmentId, string objectId, string objectType, string relationshipTag)
		{
			throw new NotImplementedException();
		}

		public static void UpdateAttachmentFileName(string recId, string fileName, ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public static byte[] ReadAttachmentBody(AttachmentEntity attachment, AttachmentsConfiguration configuration, IConnection connection)
		{
			throw new NotImplementedException();
		}

		public static void WriteAttachmentBody(AttachmentEntity attachment, AttachmentsConfiguration configuration, string data, Stream content, IConnection connection, bool append = false, bool compress = false, bool overwrite = false)
		{
			throw new NotImplementedException();
		}

		public static void WriteAttachmentBody(AttachmentEntity attachment, AttachmentsConfiguration configuration, byte[] data, Stream content, IConnection connection, bool append = false, bool compress = false, bool overwrite = false)
		{
			using (var stream = data != null ? new MemoryStream(data) : null)
			{
				WriteAttachmentBody(attachment, configuration, (string)null, stream ?? content, connection, append, compress, overwrite);
			}
		}

		public static void CloneAttachmentBody(string sourceAttachmentId, string targetObjectId, string relationshipTag, AttachmentsConfiguration configuration, IConnection connection)
		{
			throw new NotImplementedException();
		}

		public static void DeleteAttachmentBody(AttachmentEntity attachment, IConnection connection, AttachmentsConfiguration configuration)
		{
			throw new NotImplementedException();
		}

		public static void DeleteAttachment(IConnection connection, AttachmentsConfiguration configuration, string attachmentId)
		{
			DeleteAttachment(connection, configuration, new AttachmentEntity { ID = attachmentId });
		}

		public static void DeleteAttachment(IConnection connection, AttachmentsConfiguration configuration, AttachmentEntity attachment)
		{
			throw new NotImplementedException();
		}

		public static void DeleteAttachment(ISessionContext sessionContext, AttachmentsConfiguration configuration, AttachmentEntity attachment)
		{
			using (var connection = new Connection(sessionContext))
			{
				DeleteAttachment(connection, configuration, attachment);
			}
		}

		public static void DeleteAttachments(IConnection connection, AttachmentsConfiguration configuration, IEnumerable<AttachmentEntity> attachments)
		{
			foreach (AttachmentEntity attachment in attachments.Where(a => a != null))
			{
				DeleteAttachment(connection, configuration, attachment);
			}
		}

		public static void DeleteAttachments(ISessionContext sessionContext, AttachmentsConfiguration configuration, IEnumerable<AttachmentEntity> attachments)
		{
			using (var connection = new Connection(sessionContext))
			{
				DeleteAttachments(connection, configuration, attachments);
			}
		}

		public static void SendAttachment(ISessionContext sessionContext, AttachmentEntity attachment, AttachmentsConfiguration configuration, ISendAttachment sender)
		{
			using (var connection = new Connection(sessionContext))
			{
				byte[] body = ReadAttachmentBody(attachment, configuration, connection);
				if (body != null)
				{
					sender.SendBytes(body);
				}
			}
		}

		public static void SendScheduledReport(AttachmentEntity attachment, ISendAttachment sender)
		{
			throw new NotImplementedException();
		}

		public static bool CheckIfAttachmentURLExists(string url)
		{
			throw new NotImplementedException();
		}

		public static void CheckAttachmentsConfiguration(ISessionContext sessionContext, AttachmentsConfiguration configuration, TextWriter output)
		{
			if (configuration == null)
			{
				output.WriteLine("Attachments configuration is missing.");
				return;
			}

			output.WriteLine("SaveType: " + (configuration.SaveType ?? string.Empty));
			if (string.Equals(configuration.SaveType, AttachmentsSaveType.FileSystem, StringComparison.OrdinalIgnoreCase))
			{
				bool exists = !string.IsNullOrEmpty(configuration.SaveDirectory) && Directory.Exists(configuration.SaveDirectory);
				output.WriteLine("SaveDirectory: " + (configuration.SaveDirectory ?? string.Empty) + (exists ? " (exists)" : " (not found)"));
			}
		}
	}
}
