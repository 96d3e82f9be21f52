/*
 * Takes the single file posted with an HTTP request and stores its bytes in the
 * Frs_ops_upload_cache table, either under a newly generated id or against an id the caller
 * supplies. The constructor checks the upload and keeps its stream. Write must run later, with a
 * session set, to read the stream into memory and then insert or update the row. getHash works
 * from the bytes that Write read, so it is meant to be called after Write.
 */
using System;
using System.Web;

using DataLayer;
using DataLayer.Extensions;

namespace SaaS.WebUI.Handlers
{
	public partial class CachedAttachment
	{
		private byte[] fileData = null;
		private string fileHash = null;
		private string userHostName = null;
		private System.IO.Stream uploadedFile = null;
		private bool isNew;
		private String attachmentId;
		private ISessionContext session;

		public string FileName { get; private set; }

		public CachedAttachment(HttpContext context, String attachmentId, ISessionContext session)
		{
			if (context.Request.Files.Count == 0)
				throw new Exception(S._S("No files uploaded"));

			if (context.Request.Files.Count > 1)
				throw new Exception(S._S("More than one file uploaded"));

			var file = context.Request.Files[0];

			// A part with an empty file name returns here, so FileName and the stream stay unset.
			if (file.FileName.Length == 0)
				return;

			if (file.ContentLength == 0)
				throw new Exception(S._S("Uploaded File is empty"));


			FileName = file.FileName;
			userHostName = context.Request.UserHostName;
			uploadedFile = file.InputStream;

			// A null id means a new row, so a fresh id is generated and Write takes the insert
			// path; any supplied id sends Write to the update path.
			if (attachmentId == null)
			{
				attachmentId = ODB.NewGuid();
				isNew = true;
			}

			this.attachmentId = attachmentId;
			this.session = session;
		}

		public void SetSession(ISessionContext session)
		{
			this.session = session;
		}

		// Writes file to database
		public void Write()
		{
			using (IConnection connection = new Connection(session))
			{
				fileData = readPostedFile();

				if (isNew)
					Insert(connection);
				else
					Update(connection);
			}
		}

		private byte[] readPostedFile()
		{
			// The buffer is sized from the stream's Length. The loop is needed because Read may
			// return fewer bytes than asked, and it stops when the buffer is full or Read returns
			// 0.
			byte[] buffer = new byte[uploadedFile.Length];
			int offset = 0, read;
			while (offset < buffer.Length && (read = uploadedFile.Read(buffer, offset, buffer.Length - offset)) > 0)
				offset += read;
			return buffer;
		}

		private void Insert(IConnection connection)
		{
			using (var cmd = new DataLayer.Insert("Frs_ops_upload_cache"))
			{
				cmd.Connection = connection;

				cmd.SetValue("RecId", attachmentId);
				cmd.SetValue("Data", fileData);

				cmd.Execute();
			}
		}

		public String getId()
		{
			return attachmentId;
		}

		public String getHash()
		{
			// The hash is computed once from fileData and cached for later calls.
			if (fileHash == null)
			{
				fileHash = SaaS.Shared.ConversionUtils.ComputeHash(fileData);
			}
			return fileHash;
		}
	}
}
