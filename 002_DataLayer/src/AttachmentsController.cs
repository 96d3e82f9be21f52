/*
 * Stores attachments as a metadata row in the Attachment table plus a content body kept either in
 * the FusionAttachments table or as a file named by the attachment id. IsFileSystem decides per
 * attachment whether its body lives on disk, using the attachment's own SaveType and SaveDirectory
 * and falling back to the configuration; read, write, clone and delete all go through that test
 * and BodyPath. URL attachments have a row but no body. Uploads and renames pass an extension
 * check: a name may use any extension in the tenant allow list, or, while that list is empty, any
 * extension not in the built-in block list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer
{
	public static class AttachmentsController
	{
		/// <summary>
		/// Used only while the tenant allow list is empty; entries keep the leading dot, as
		/// Path.GetExtension returns it, and are compared ignoring case.
		/// </summary>
		private static readonly HashSet<string> BlockedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".msp", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ps1", ".cpl", ".hta", ".jar", ".dll", ".reg"
		};

		private const string AttachmentTable = "Attachment";
		private const string BodyTable = "FusionAttachments";
		/// <summary>
		/// Columns that ToEntity reads into an AttachmentEntity; RecId maps to ID and ATTACHNAME to
		/// Name.
		/// </summary>
		private static readonly string[] AttachmentFields = { "RecId", "ATTACHNAME", "Description", "ContentType", "ContentLength", "SaveType", "SaveDirectory", "URL" };

		/// <summary>
		/// False for a blank name or one without an extension. E.g. "report.PDF" checks "pdf"
		/// against the allow list, or ".PDF" against the block list when the allow list is empty.
		/// </summary>
		public static bool ValidateAttachmentType(string fileName, ISessionContext sessionContext)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				return false;
			}
			// The name is trimmed first, so "a.exe " still yields ".exe".
			string extension = Path.GetExtension(fileName.Trim());
			if (string.IsNullOrEmpty(extension))
			{
				return false;
			}
			// the extensions that the tenant's administrator allows (AdminAPI.AddAllowedAttachExtensions); while he has named none, all but the blocked ones
			var allowed = Attachments.AttachExtensionsController.LoadAllowedAttachExtensions(sessionContext).ToList();
			return allowed.Count > 0 ? allowed.Contains(extension.TrimStart('.'), StringComparer.OrdinalIgnoreCase) : !BlockedExtensions.Contains(extension);
		}

		/// <summary>
		/// Copies from the start when the stream can seek, otherwise from its current position; a
		/// null stream gives null.
		/// </summary>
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

		/// <summary>
		/// For any argument typed MemoryStream, overload resolution picks this one, which returns
		/// the whole buffer as base64 text, whatever the position, rather than bytes.
		/// </summary>
		public static string ReadToEnd(MemoryStream stream)
		{
			return stream == null ? null : Convert.ToBase64String(stream.ToArray());
		}

		/// <summary>
		/// Null when no row has that id; the query is disposed after reading.
		/// </summary>
		public static AttachmentEntity GetAttachmentById(IConnection connection, string id)
		{
			using (var query = GetAttachmentByIdDAR(connection, id))
			{
				return query.Select(ToEntity).FirstOrDefault();
			}
		}

		/// <summary>
		/// Returns the query unexecuted; the caller owns and disposes it.
		/// </summary>
		public static Query GetAttachmentByIdDAR(IConnection connection, string id)
		{
			var query = new Query { Connection = connection };
			query.AddTable(AttachmentTable);
			query.AddFields(AttachmentFields);
			query.AddWhere(r => r.tf["RecId"] == id);
			return query;
		}

		/// <summary>
		/// With a null connection, it opens its own and calls itself once with it.
		/// </summary>
		public static string GetAttachmentNameById(IConnection connection, string id, ISessionContext sessionContext)
		{
			if (connection == null)
			{
				using (var own = new Connection(sessionContext))
				{
					return GetAttachmentNameById(own, id, sessionContext);
				}
			}
			return GetAttachmentById(connection, id)?.Name;
		}

		/// <summary>
		/// A null where returns every attachment row.
		/// </summary>
		public static List<AttachmentEntity> GetAttachments(IConnection connection, Expression<Func<Record, bool>> where)
		{
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(AttachmentTable);
				query.AddFields(AttachmentFields);
				if (where != null)
				{
					query.AddWhere(where);
				}
				return query.Select(ToEntity).ToList();
			}
		}

		public static string InsertAttachment(AttachmentEntity attachment, AttachmentsConfiguration configuration, IExecuteAction executeAction, string fileName, string hostName, Stream content, string objectId, string objectType, string relationshipTag = null)
		{
			// The attachment record belongs to its object (ParentLink); its content is kept as the tenant stores attachments.
			string name = string.IsNullOrEmpty(attachment.Name) ? Path.GetFileName(fileName) : attachment.Name;
			// URL attachments skip the extension check.
			if (string.IsNullOrEmpty(attachment.URL) && !ValidateAttachmentType(name, attachment.SessionContext))
			{
				throw new AttachmentUserException(S._E("{0} has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.", name));
			}
			if (string.IsNullOrEmpty(objectId))
			{
				throw new AttachmentUserException(S._E("The object that the attachment belongs to is not given."));
			}

			ISessionContext sessionContext = attachment.SessionContext;
			// A new id is always generated, even if attachment.ID was set; the entity is updated
			// in place, and that id is returned.
			attachment.ID = ODB.NewGuid(sessionContext.ApplicationID());
			attachment.Name = name;
			// URL attachments get a null save type; others use the configured type, or Database
			// when the configuration or its type is null.
			attachment.SaveType = string.IsNullOrEmpty(attachment.URL) ? configuration?.SaveType ?? AttachmentsSaveType.Database : null;
			// configuration is non-null here, since FileSystem can only have come from it.
			attachment.SaveDirectory = attachment.SaveType == AttachmentsSaveType.FileSystem ? configuration.SaveDirectory : null;
			// Uses a new connection from the attachment's session, not any connection of the
			// caller.
			using (var connection = new Connection(sessionContext))
			{
				var transaction = connection.StartTransaction();
				InsertRecord(connection, attachment, hostName, objectId, objectType, sessionContext.LoginID());
				if (string.IsNullOrEmpty(attachment.URL))
				{
					// The body is written from the stream (data is null); a null stream writes an
					// empty body.
					WriteAttachmentBody(attachment, configuration, (string)null, content, connection);
				}
				transaction.Commit();
			}
			return attachment.ID;
		}

		/// <summary>
		/// Adapts command data onto the main overload: a command URL replaces the entity's, and
		/// ForceSaveInDatabase replaces the configuration with Database storage.
		/// </summary>
		public static string InsertAttachment(IExecuteAction executeAction, AttachmentEntity attachment, AttachmentsConfiguration configuration, ObjectAttachmentCommandData commandData)
		{
			if (!string.IsNullOrEmpty(commandData.URL))
			{
				attachment.URL = commandData.URL;
			}
			if (commandData.ForceSaveInDatabase == true)
			{
				configuration = new AttachmentsConfiguration { SaveType = AttachmentsSaveType.Database };
			}
			// The file bytes are wrapped in a stream that is disposed after the insert; no bytes
			// gives a null stream.
			using (var content = commandData.fileData != null ? new MemoryStream(commandData.fileData) : null)
			{
				return InsertAttachment(attachment, configuration, executeAction, commandData.fileName, commandData.hostName, content,
					commandData.ObjectId, commandData.ObjectType, commandData.relationshipTag);
			}
		}

		/// <summary>
		/// Re-parents an attachment, storing the category with any trailing '#' removed; e.g.
		/// "Incident#" becomes "Incident".
		/// </summary>
		public static void LinkAttachment(ISessionContext sessionContext, string attachmentId, string objectId, string objectType, string relationshipTag)
		{
			using (var connection = new Connection(sessionContext))
			{
				var update = new Update(AttachmentTable) { Connection = connection };
				update.SetValue("ParentLink_RecID", objectId);
				update.SetValue("ParentLink_Category", (objectType ?? string.Empty).TrimEnd('#'));
				update.SetValue("LastModBy", sessionContext.LoginID());
				update.SetValue("LastModDateTime", DateTime.UtcNow);
				update.AddWhere(r => r.tf["RecId"] == attachmentId);
				update.Execute();
			}
		}

		/// <summary>
		/// Applies the same extension check as an upload, so a rename cannot move to a disallowed
		/// extension.
		/// </summary>
		public static void UpdateAttachmentFileName(string recId, string fileName, ISessionContext sessionContext)
		{
			if (!ValidateAttachmentType(fileName, sessionContext))
			{
				throw new AttachmentUserException(S._E("{0} has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.", fileName));
			}
			using (var connection = new Connection(sessionContext))
			{
				var update = new Update(AttachmentTable) { Connection = connection };
				update.SetValue("ATTACHNAME", fileName);
				update.SetValue("LastModBy", sessionContext.LoginID());
				update.SetValue("LastModDateTime", DateTime.UtcNow);
				update.AddWhere(r => r.tf["RecId"] == recId);
				update.Execute();
			}
		}

		/// <summary>
		/// File storage reads the file, giving null if it is missing; database storage reads
		/// FileBytes, giving null for no row or a non-byte value.
		/// </summary>
		public static byte[] ReadAttachmentBody(AttachmentEntity attachment, AttachmentsConfiguration configuration, IConnection connection)
		{
			string id = attachment.ID;
			if (IsFileSystem(attachment, configuration))
			{
				string path = BodyPath(attachment, configuration);
				return File.Exists(path) ? File.ReadAllBytes(path) : null;
			}
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(BodyTable);
				query.AddFields("RecId", "FileBytes");
				query.AddWhere(r => r.tf["RecId"] == id);
				return query.Select(r => r.tf["FileBytes"].GetDBValue() as byte[]).FirstOrDefault();
			}
		}

		public static void WriteAttachmentBody(AttachmentEntity attachment, AttachmentsConfiguration configuration, string data, Stream content, IConnection connection, bool append = false, bool compress = false, bool overwrite = false)
		{
			// data is the content as base64 text (ReadToEnd(MemoryStream)); otherwise the stream is read.
			byte[] bytes = data != null ? Convert.FromBase64String(data) : ReadToEnd(content) ?? new byte[0];
			// The stored body is read only for append or overwrite; a non-null result also means
			// the database row exists and is updated rather than inserted.
			byte[] existing = append || overwrite ? ReadAttachmentBody(attachment, configuration, connection) : null;
			if (append && existing != null)
			{
				// Example: an existing [1,2] appended with [3] stores [1,2,3].
				bytes = existing.Concat(bytes).ToArray();
			}

			string id = attachment.ID;
			if (IsFileSystem(attachment, configuration))
			{
				string path = BodyPath(attachment, configuration);
				// The directory is created if missing, and the file is replaced whole, so append
				// works through the concatenated bytes.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, bytes);
			}
			else if (existing != null)
			{
				// Updates the FileBytes row found by the read above.
				var update = new Update(BodyTable) { Connection = connection };
				update.SetValue("FileBytes", bytes);
				update.AddWhere(r => r.tf["RecId"] == id);
				update.Execute();
			}
			else
			{
				// No body was read, so a new row keyed by the attachment id is inserted.
				var insert = new Insert(BodyTable) { Connection = connection };
				insert.SetValue("RecId", id);
				insert.SetValue("FileBytes", bytes);
				insert.Execute();
			}

			// The entity's and the stored ContentLength both become the final byte count, e.g. 3
			// after the append example.
			attachment.ContentLength = bytes.Length;
			var length = new Update(AttachmentTable) { Connection = connection };
			length.SetValue("ContentLength", bytes.Length);
			length.AddWhere(r => r.tf["RecId"] == id);
			length.Execute();
		}

		/// <summary>
		/// Byte-array overload: it wraps data in a stream, or uses content when data is null, and
		/// forwards to the stream overload with a null string.
		/// </summary>
		public static void WriteAttachmentBody(AttachmentEntity attachment, AttachmentsConfiguration configuration, byte[] data, Stream content, IConnection connection, bool append = false, bool compress = false, bool overwrite = false)
		{
			using (var stream = data != null ? new MemoryStream(data) : null)
			{
				WriteAttachmentBody(attachment, configuration, (string)null, stream ?? content, connection, append, compress, overwrite);
			}
		}

		public static void CloneAttachmentBody(string sourceAttachmentId, string targetObjectId, string relationshipTag, AttachmentsConfiguration configuration, IConnection connection)
		{
			// A copy of the attachment, with its content, that belongs to the target object.
			var source = GetAttachmentById(connection, sourceAttachmentId);
			// A missing source is a silent no-op.
			if (source == null)
			{
				return;
			}
			// The parent category is read separately because ToEntity does not carry it.
			string category = null;
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(AttachmentTable);
				query.AddFields("RecId", "ParentLink_Category");
				query.AddWhere(r => r.tf["RecId"] == sourceAttachmentId);
				category = query.Select(r => r.tf["ParentLink_Category"].GetString()).FirstOrDefault();
			}
			byte[] body = ReadAttachmentBody(source, configuration, connection);
			// The clone keeps the name and storage fields but gets a new id, so its body lives
			// under a new file name or row.
			var clone = new AttachmentEntity
			{
				ID = ODB.NewGuid(connection.ApplicationID), Name = source.Name, Description = source.Description, ContentType = source.ContentType,
				URL = source.URL, SaveType = source.SaveType, SaveDirectory = source.SaveDirectory
			};
			// Inserted under the target object with the source's category and "InternalServices"
			// as creator.
			InsertRecord(connection, clone, null, targetObjectId, category, "InternalServices");
			// A URL attachment or a missing body leaves the clone with a row and no body.
			if (body != null)
			{
				WriteAttachmentBody(clone, configuration, body, null, connection);
			}
		}

		/// <summary>
		/// Removes only the content; a missing file is ignored.
		/// </summary>
		public static void DeleteAttachmentBody(AttachmentEntity attachment, IConnection connection, AttachmentsConfiguration configuration)
		{
			string id = attachment.ID;
			if (IsFileSystem(attachment, configuration))
			{
				string path = BodyPath(attachment, configuration);
				if (File.Exists(path))
				{
					File.Delete(path);
				}
				return;
			}
			var delete = new Delete(BodyTable) { Connection = connection };
			delete.AddWhere(r => r.tf["RecId"] == id);
			delete.Execute();
		}

		/// <summary>
		/// Id-only overload; the stored row, when found, supplies the storage fields that decide
		/// which body is removed.
		/// </summary>
		public static void DeleteAttachment(IConnection connection, AttachmentsConfiguration configuration, string attachmentId)
		{
			DeleteAttachment(connection, configuration, new AttachmentEntity { ID = attachmentId });
		}

		public static void DeleteAttachment(IConnection connection, AttachmentsConfiguration configuration, AttachmentEntity attachment)
		{
			// Falls back to the given entity when no row exists, so its own storage fields decide
			// where the body is.
			var stored = GetAttachmentById(connection, attachment.ID) ?? attachment;
			DeleteAttachmentBody(stored, connection, configuration);
			string id = attachment.ID;
			var delete = new Delete(AttachmentTable) { Connection = connection };
			delete.AddWhere(r => r.tf["RecId"] == id);
			delete.Execute();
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
			// Null entries are skipped, and each delete runs on the shared connection.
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

		/// <summary>
		/// Nothing is sent when no body is found.
		/// </summary>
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

		/// <summary>
		/// Builds the configuration from the attachment's own storage fields instead of the tenant
		/// configuration.
		/// </summary>
		public static void SendScheduledReport(AttachmentEntity attachment, ISendAttachment sender)
		{
			SendAttachment(attachment.SessionContext, attachment, new AttachmentsConfiguration { SaveType = attachment.SaveType, SaveDirectory = attachment.SaveDirectory }, sender);
		}

		public static bool CheckIfAttachmentURLExists(string url)
		{
			// A URL attachment points at a web or file address that answers.
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
			{
				// Relative or unparsable strings give false.
				return false;
			}
			// File URIs check the local path for either a file or a directory.
			if (uri.IsFile)
			{
				return File.Exists(uri.LocalPath) || Directory.Exists(uri.LocalPath);
			}
			// Any other scheme, e.g. ftp, gives false.
			if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
			{
				return false;
			}
			try
			{
				var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
				// HEAD request with a 10 second timeout that follows redirects; any status below
				// 400 counts as existing.
				request.Method = "HEAD";
				request.Timeout = 10000;
				request.AllowAutoRedirect = true;
				using (var response = (System.Net.HttpWebResponse)request.GetResponse())
				{
					return (int)response.StatusCode < 400;
				}
			}
			catch (System.Net.WebException)
			{
				// Error statuses and timeouts surface here as WebException and give false.
				return false;
			}
		}

		/// <summary>
		/// Writes one attachment row; the created and modified columns both take the login and the
		/// current UTC time, and the category drops any trailing '#'.
		/// </summary>
		private static void InsertRecord(IConnection connection, AttachmentEntity attachment, string hostName, string objectId, string objectType, string loginId)
		{
			var insert = new Insert(AttachmentTable) { Connection = connection };
			insert.SetValue("RecId", attachment.ID);
			insert.SetValue("ATTACHNAME", attachment.Name);
			insert.SetValue("Description", attachment.Description);
			insert.SetValue("ContentType", attachment.ContentType);
			insert.SetValue("SaveType", attachment.SaveType);
			insert.SetValue("SaveDirectory", attachment.SaveDirectory);
			insert.SetValue("URL", attachment.URL);
			insert.SetValue("HostName", hostName);
			insert.SetValue("ParentLink_RecID", objectId);
			insert.SetValue("ParentLink_Category", (objectType ?? string.Empty).TrimEnd('#'));
			insert.SetValue("CreatedBy", loginId);
			insert.SetValue("CreatedDateTime", DateTime.UtcNow);
			insert.SetValue("LastModBy", loginId);
			insert.SetValue("LastModDateTime", DateTime.UtcNow);
			insert.Execute();
		}

		/// <summary>
		/// A null ContentLength reads as 0.
		/// </summary>
		private static AttachmentEntity ToEntity(Record r)
		{
			return new AttachmentEntity
			{
				ID = r.tf["RecId"].GetString(),
				Name = r.tf["ATTACHNAME"].GetString(),
				Description = r.tf["Description"].GetString(),
				ContentType = r.tf["ContentType"].GetString(),
				ContentLength = r.tf["ContentLength"].FetchInt() ?? 0,
				SaveType = r.tf["SaveType"].GetString(),
				SaveDirectory = r.tf["SaveDirectory"].GetString(),
				URL = r.tf["URL"].GetString()
			};
		}

		/// <summary>
		/// The attachment's own save type wins, and an empty one falls back to the configuration;
		/// the comparison ignores case.
		/// </summary>
		private static bool IsFileSystem(AttachmentEntity attachment, AttachmentsConfiguration configuration)
		{
			string saveType = string.IsNullOrEmpty(attachment.SaveType) ? configuration?.SaveType : attachment.SaveType;
			return string.Equals(saveType, AttachmentsSaveType.FileSystem, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The path is the directory joined with the id, e.g. "files" and "A1" give "files", a
		/// separator and "A1"; with no directory it is the bare id, relative to the working
		/// directory.
		/// </summary>
		private static string BodyPath(AttachmentEntity attachment, AttachmentsConfiguration configuration)
		{
			string directory = string.IsNullOrEmpty(attachment.SaveDirectory) ? configuration?.SaveDirectory : attachment.SaveDirectory;
			return Path.Combine(directory ?? string.Empty, attachment.ID);
		}

		/// <summary>
		/// Writes a readable report of the configuration; the directory line appears only for file
		/// system storage and says whether the directory exists.
		/// </summary>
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
