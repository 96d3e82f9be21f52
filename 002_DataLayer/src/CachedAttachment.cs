/*
 * Caches one uploaded HTTP form file as a row of the Frs_ops_upload_cache table, keyed by RecId.
 * The constructor checks the posted form, keeps the file's read stream and decides whether the row
 * is new. Write then reads the whole stream into memory and either inserts or updates the row, and
 * the static Read fetches the stored bytes back by id. getHash hashes the bytes Write read, so
 * Write has to run before it.
 */
using System.IO;
using System;
using Microsoft.AspNetCore.Http;
using SaaS;

namespace DataLayer
{
    public class CachedAttachment
    {
        private Byte[] fileData;
        private string fileHash;
        private string userHostName;
        private Stream uploadedFile;
        /// <summary>
        /// Set only when the constructor had to create the id; Write uses it to choose Insert over
        /// Update.
        /// </summary>
        private bool isNew;
        private string attachmentId;
        private ISessionContext session;

        public string FileName { get; private set; }

        public CachedAttachment(HttpContext context, string attachmentId, ISessionContext session)
        {
            if (context.Request.Form.Files.Count == 0)
            {
                throw new Exception(S._S("No files uploaded"));
            }
            if (context.Request.Form.Files.Count > 1)
            {
                throw new Exception(S._S("More than one file uploaded"));
            }
            IFormFile postedFile = context.Request.Form.Files[0];
            // A file part with an empty name makes the constructor return before any field is set,
            // so FileName, the stream, the id and the session all stay null.
            if (postedFile.FileName.Length == 0) return;
            if (postedFile.Length == 0)
            {
                throw new Exception(S._S("Uploaded File is empty"));
            }
            FileName = postedFile.FileName;
            userHostName = context.Connection.RemoteIpAddress.ToString();
            uploadedFile = postedFile.OpenReadStream();
            // A null id means no cached row exists yet, so a fresh id is generated and the record
            // is marked new; a given id makes Write update the row with that RecId.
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

        public static byte[] Read(string attachmentId, IConnection connection)
        {
            using (Query q = new Query())
            {
                q.AddTable("Frs_ops_upload_cache");
                q.Connection = connection;
                q.AddField("Data");
                q.AddWhere(r => r.tf["RecId"] == attachmentId);
                // Only the first matching row's Data is returned; when no row matches, the loop
                // ends and the exception below is thrown.
                foreach (Record r in q)
                {
                    return r.tf["Data"].GetValue() as Byte[];
                }

                throw new Exception(S._S("Uploaded data was not found"));
            }
        }

        public void Write()
        {
            // The connection is built from the session given to the constructor or to SetSession,
            // and it is disposed when Write ends.
            using (IConnection connection = new Connection(session))
            {
                fileData = readPostedFile();
                if (isNew)
                {
                    Insert(connection);
                }
                else
                {
                    this.Update(connection);
                }
            }
        }

        private byte[] readPostedFile()
        {
            byte[] fileData = new byte[uploadedFile.Length];
            int offset = 0;
            int read;
            // Stream.Read may return fewer bytes than asked, so reading repeats until the buffer
            // is full or Read returns 0; a 10-byte file read as 6 then 4 bytes moves offset 0, 6,
            // 10 and the loop stops.
            while (offset < fileData.Length && (read = uploadedFile.Read(fileData, offset, fileData.Length - offset)) > 0)
            {
                offset += read;
            }
            return fileData;
        }
        private void Insert(IConnection connection)
        {
            using (Insert ins = new Insert("Frs_ops_upload_cache"))
            {
                ins.Connection = connection;
                ins.SetValue("RecId", attachmentId);
                ins.SetValue("Data", fileData);
                ins.Execute();
            }
        }
        private void Update(IConnection connection)
        {
            using (Update up = new Update("Frs_ops_upload_cache"))
            {
                up.Connection = connection;
                up.SetValue("Data", fileData);
                up.AddWhere(r => r.tf["RecId"] == attachmentId);
                up.Execute();
            }
        }

        public string getId()
        {
            return attachmentId;
        }
        public string getHash()
        {
            // Computed once and kept in fileHash; fileData is null until Write has run.
            if (fileHash == null)
            {
                fileHash = SaaS.Shared.ConversionUtils.ComputeHash(fileData);
            }
            return fileHash;
        }
    }
}
